/*
 * Immutable records carry desktop input events and their acknowledgements, capture-session
 * settings, and a point resolved to physical screen pixels.
 */
using System.Collections.Generic;

namespace Zaltaria.Abstractions.Desktop;

/// <summary>
/// Holds image-space coordinates with canvas scales, while the physical coordinates are nullable
/// and may be absent.
/// </summary>
public sealed record ZaltariaInput(
    string? SessionId,
    ulong Seq,
    ulong LayoutGeneration,
    string? ScreenId,
    DesktopInputType Type,
    double ImageX,
    double ImageY,
    int? PhysX,
    int? PhysY,
    double CanvasScaleX,
    double CanvasScaleY,
    string? Button,
    IReadOnlyList<string>? Modifiers,
    string? Key,
    string? Text,
    int WheelDx,
    int WheelDy);

public sealed record ZaltariaInputAck(bool Ok, bool DroppedStaleLayout, ulong Seq, string? Error);

/// <summary>
/// Callers must supply the first four values; the flags default to including window previews and
/// audio, with StillsOnly and RestrictScreens off.
/// </summary>
public sealed record CaptureSessionRequest(
    IReadOnlyList<string> ScreenIds,
    int MaxEdgePx,
    int MaxFps,
    string Codec,
    bool IncludeWindowPreviews = true,
    bool IncludeAudio = true,
    bool StillsOnly = false,
    bool RestrictScreens = false);

public sealed record MappedDesktopPoint(int PhysX, int PhysY, string ScreenId);
