namespace Zaltaria.Abstractions.Desktop;

/// <summary>
/// One message per screen update; Rects carry encoded regions, MoveRects moved ones, and Cursor may
/// be null.
/// </summary>
public sealed record ZaltariaMediaMessage(
    string SessionId,
    string ScreenId,
    ulong LayoutGeneration,
    ulong Seq,
    DesktopMediaKind Kind,
    DisplayLayout Layout,
    IReadOnlyList<MediaRect> Rects,
    IReadOnlyList<MoveRect> MoveRects,
    CursorState? Cursor,
    bool Protected,
    DesktopCodec Codec);
