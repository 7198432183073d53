using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Zaltaria.Abstractions.Desktop;
using Zaltaria.Abstractions.Identity;
using Zaltaria.Desktop.Windows.Native;

namespace Zaltaria.Desktop.Windows;

/// <summary>
/// Reads the system cursor: position relative to a capture origin, hotspot, a CSS-style shape name
/// for the standard cursors ("default" otherwise) and visibility.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class CursorReader
{
    // IDC_* resource ids of the stock cursors and the CSS cursor names a viewer can show for them.
    private static readonly (int Id, string Shape)[] StockShapes =
    [
        (32512, "default"), (32513, "text"), (32514, "wait"), (32515, "crosshair"), (32649, "pointer"),
        (32642, "nwse-resize"), (32643, "nesw-resize"), (32644, "ew-resize"), (32645, "ns-resize"),
        (32646, "move"), (32648, "not-allowed"), (32650, "progress"), (32651, "help"),
    ];

    public static CursorState Read(RectInt origin)
    {
        var info = new User32.CURSORINFO { cbSize = Marshal.SizeOf<User32.CURSORINFO>() };
        if (!User32.GetCursorInfo(ref info))
            return new CursorState(0, 0, 0, 0, "default", false);

        int hotX = 0, hotY = 0;
        if (info.hCursor != 0 && User32.GetIconInfo(info.hCursor, out var icon))
        {
            hotX = icon.xHotspot;
            hotY = icon.yHotspot;
            // GetIconInfo hands out copies of the cursor bitmaps, which the caller must delete.
            if (icon.hbmMask != 0) _ = Gdi32.DeleteObject(icon.hbmMask);
            if (icon.hbmColor != 0) _ = Gdi32.DeleteObject(icon.hbmColor);
        }

        return new CursorState(
            info.ptScreenPos.X - origin.X,
            info.ptScreenPos.Y - origin.Y,
            hotX,
            hotY,
            ShapeOf(info.hCursor),
            (info.flags & User32.CURSOR_SHOWING) != 0);
    }

    private static string ShapeOf(nint cursor)
    {
        foreach (var (id, shape) in StockShapes)
        {
            if (User32.LoadCursor(0, id) == cursor) return shape;
        }
        return "default";
    }
}
