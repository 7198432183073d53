/*
 * Immutable value records passed between desktop callers and implementations: points, key chords,
 * capture settings and screenshot results, typing options, permission state and platform
 * capabilities. Records compare by value, so instances with equal fields are equal.
 */
namespace Zaltaria.Abstractions.Desktop;

public readonly record struct PointInt(int X, int Y);

public sealed record KeySpec(string Key, IReadOnlyList<string>? Modifiers = null);

public sealed record CaptureOptions(int MaxEdgePx = 0, string Format = "png", bool ScreenBlit = false);

public sealed record ScreenshotResult(
    string MimeType,
    string Base64,
    int Width,
    int Height,
    Identity.RectInt Bounds,
    int SourceWidth = 0,
    int SourceHeight = 0);

public sealed record TypeTextOptions(int DelayMsPerChar = 0);

/// <summary>
/// Each nullable flag has three states: true, false, or null as a separate state.
/// </summary>
public sealed record DesktopPermissionHealth(
    bool? Accessibility,
    bool? ScreenRecording,
    string? Notes);

public sealed record DesktopCapabilities(
    string Platform,
    bool InputInjection,
    bool WindowScreenshot,
    bool WaylandLimited);
