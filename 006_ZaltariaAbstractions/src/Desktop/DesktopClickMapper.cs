/*
 * Turns a click given as a fraction of a streamed image into a physical desktop pixel plus screen
 * id, and turns physical rectangles back into encoded-image coordinates. Map either spreads the
 * fraction over the whole virtual desktop and hit-tests it, or resolves one screen by id and
 * prefers a supplied physical point on that screen. Failures raise DesktopInputException with a
 * short code in Error.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Zaltaria.Abstractions.Identity;

namespace Zaltaria.Abstractions.Desktop;

public static class DesktopClickMapper
{
    /// <summary>Encoded → physical scale. A zero on the encoded axis is a factor of 1, not a divide-by-zero.</summary>
    public static double CanvasScale(int physicalEdge, int encodedEdge)
        => encodedEdge > 0 ? physicalEdge / (double)encodedEdge : 1d;

    /// <summary>Both axes at once.</summary>
    public static (double X, double Y) CanvasScaleFor(RectInt screenBounds, int encodedW, int encodedH)
        => (CanvasScale(screenBounds.Width, encodedW), CanvasScale(screenBounds.Height, encodedH));

    public static MappedDesktopPoint Map(
        DisplayLayout layout,
        DesktopViewMode view,
        string screenId,
        double imageX,
        double imageY,
        double canvasScaleX,
        double canvasScaleY,
        int? physX,
        int? physY)
    {
        // Out-of-range fractions are pinned, so a click past the image edge lands on the border
        // pixel instead of off the target.
        var rx = Math.Clamp(imageX, 0, 1);
        var ry = Math.Clamp(imageY, 0, 1);

        if (view == DesktopViewMode.All)
        {
            var vb = layout.VirtualBounds;
            return HitTestOrDrop(layout, Along(vb.X, vb.Width, rx), Along(vb.Y, vb.Height, ry));
        }

        var screen = FindScreen(layout, screenId);
        // Both physical coordinates must be present and inside this screen's bounds; otherwise the
        // scaled fraction is used.
        if (physX is { } px && physY is { } py && OnScreen(screen, px, py))
            return ClampToScreen(screen, px, py);

        var b = screen.Bounds;
        // Example: bounds X=1920, Width=1920, rx=0.5 gives 1920 + round(959.5) = 2880; rx=1 gives
        // 3839, the last column.
        return ClampToScreen(screen, Along(b.X, b.Width, rx), Along(b.Y, b.Height, ry));
    }

    /// <summary>Half-open mapping <c>[origin, origin+size)</c> so the far edge stays off-screen.</summary>
    private static int Along(int origin, int size, double t) => origin + (int)Math.Round(t * Math.Max(0, size - 1));

    public static DisplayInfo FindScreen(DisplayLayout layout, string screenId)
    {
        // A missing id means the caller's layout no longer matches, hence the stale_layout code.
        var screen = layout.Screens.FirstOrDefault(s => s.ScreenId == screenId);
        if (screen is null)
            throw new DesktopInputException("stale_layout", "Unknown screenId for this layout.");
        return screen;
    }

    private static bool OnScreen(DisplayInfo screen, int physX, int physY)
    {
        var b = screen.Bounds;
        return physX >= b.X && physX < b.X + b.Width
            && physY >= b.Y && physY < b.Y + b.Height;
    }

    public static MappedDesktopPoint ClampToScreen(DisplayInfo screen, int physX, int physY)
    {
        var b = screen.Bounds;
        // A zero or negative width collapses the range to the origin, so the clamp still has min
        // no greater than max.
        var maxX = b.X + Math.Max(0, b.Width - 1);
        var maxY = b.Y + Math.Max(0, b.Height - 1);
        var x = Math.Clamp(physX, b.X, maxX);
        var y = Math.Clamp(physY, b.Y, maxY);
        return new MappedDesktopPoint(x, y, screen.ScreenId);
    }

    /// <summary>Snap to first screen that contains the point; otherwise fail before input injection.</summary>
    public static MappedDesktopPoint HitTestOrDrop(DisplayLayout layout, int physX, int physY)
    {
        // Screens are tested in list order, so where bounds overlap the earliest screen claims the
        // point.
        foreach (var screen in layout.Screens)
        {
            var b = screen.Bounds;
            if (physX >= b.X && physX < b.X + b.Width &&
                physY >= b.Y && physY < b.Y + b.Height)
                return new MappedDesktopPoint(physX, physY, screen.ScreenId);
        }

        throw new DesktopInputException("phys_required", "Point is not on any screen (virtual-desktop gap).");
    }

    public static string MakeScreenId(string gdiDeviceName, string adapterLuid, int width, int height)
    {
        _ = width;
        _ = height;
        // Only the device name and adapter value feed the hash; the first 10 SHA-256 bytes become
        // a 20-character lowercase hex suffix after scr_.
        var basis = $"{gdiDeviceName}|{adapterLuid}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(basis));
        return "scr_" + Convert.ToHexString(hash.AsSpan(0, 10)).ToLowerInvariant();
    }

    /// <summary>Scale so <c>max(width, height) == maxEdgePx</c> when oversized; 0 = identity. Never upscales.</summary>
    public static (int Width, int Height) FitMaxEdge(int width, int height, int maxEdgePx)
    {
        if (maxEdgePx <= 0 || (width <= maxEdgePx && height <= maxEdgePx))
            return (width, height);

        // Example: 3840x2160 with maxEdgePx 1920 gives scale 0.5 and 1920x1080; each side stays at
        // least 1.
        var scale = maxEdgePx / (double)Math.Max(width, height);
        return (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
    }

    /// <summary>Physical rect → encoded rect with safety pad.</summary>
    public static RectInt PhysicalToEncodedRect(
        int physX, int physY, int physW, int physH,
        double scaleX, double scaleY, int encW, int encH)
    {
        var sx = scaleX <= 0 ? 1.0 : scaleX;
        var sy = scaleY <= 0 ? 1.0 : scaleY;
        const int safety = 8;

        // The start is floored and the end ceiled, then each side widens by 8 encoded pixels.
        // Example: physX=100, physW=20, scaleX=2 gives x0=42 and x1=68.
        var x0 = (int)Math.Floor(physX / sx) - safety;
        var y0 = (int)Math.Floor(physY / sy) - safety;
        var x1 = (int)Math.Ceiling((physX + physW) / sx) + safety;
        var y1 = (int)Math.Ceiling((physY + physH) / sy) + safety;

        x0 = Math.Clamp(x0, 0, Math.Max(0, encW - 1));
        y0 = Math.Clamp(y0, 0, Math.Max(0, encH - 1));
        // Forcing the end at least one past the start keeps the returned width and height at least
        // 1.
        x1 = Math.Clamp(x1, x0 + 1, encW);
        y1 = Math.Clamp(y1, y0 + 1, encH);

        return new RectInt(x0, y0, x1 - x0, y1 - y0);
    }
}

public sealed class DesktopInputException(string error, string message) : Exception(message)
{
    /// <summary>
    /// Machine-readable code such as stale_layout or phys_required, kept apart from the human
    /// message.
    /// </summary>
    public string Error { get; } = error;
}
