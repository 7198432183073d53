namespace Zaltaria.Abstractions.Desktop;

/// <summary>
/// Cursor position, hotspot, shape and visibility.
/// </summary>
public sealed record CursorState(
    int X,
    int Y,
    int HotspotX,
    int HotspotY,
    string ShapeId,
    bool Visible);
