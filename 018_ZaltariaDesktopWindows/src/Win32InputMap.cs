using Zaltaria.Abstractions.Identity;

namespace Zaltaria.Desktop.Windows;

/// <summary>
/// The pure mappings behind SendInput: key names to virtual-key codes, and screen pixels to the
/// 0..65535 absolute coordinates of the virtual desktop.
/// </summary>
public static class Win32InputMap
{
    // Names as agents write them ("ctrl", "enter") and as browsers report KeyboardEvent.key
    // ("Control", "ArrowLeft", " ").
    private static readonly Dictionary<string, ushort> Named = new(StringComparer.OrdinalIgnoreCase)
    {
        ["backspace"] = 0x08, ["tab"] = 0x09, ["enter"] = 0x0D, ["return"] = 0x0D,
        ["shift"] = 0x10, ["ctrl"] = 0x11, ["control"] = 0x11, ["alt"] = 0x12, ["pause"] = 0x13,
        ["capslock"] = 0x14, ["escape"] = 0x1B, ["esc"] = 0x1B, ["space"] = 0x20, [" "] = 0x20,
        ["pageup"] = 0x21, ["pagedown"] = 0x22, ["end"] = 0x23, ["home"] = 0x24,
        ["left"] = 0x25, ["up"] = 0x26, ["right"] = 0x27, ["down"] = 0x28,
        ["arrowleft"] = 0x25, ["arrowup"] = 0x26, ["arrowright"] = 0x27, ["arrowdown"] = 0x28,
        ["printscreen"] = 0x2C, ["insert"] = 0x2D, ["delete"] = 0x2E, ["del"] = 0x2E,
        ["win"] = 0x5B, ["meta"] = 0x5B, ["cmd"] = 0x5B, ["contextmenu"] = 0x5D,
    };

    /// <summary>
    /// The virtual-key code of a key name: a named key, a letter or digit, or f1..f24. Null for any
    /// other name; a single other character goes through the keyboard layout instead.
    /// </summary>
    public static ushort? VirtualKey(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        if (Named.TryGetValue(key, out var vk)) return vk;
        // Letters map to their upper-case code (VK_A = 'A'), digits to the top-row keys.
        if (key.Length == 1 && char.IsAsciiLetterOrDigit(key[0])) return char.ToUpperInvariant(key[0]);
        if (key.Length is 2 or 3 && key[0] is 'f' or 'F' && int.TryParse(key.AsSpan(1), out var n) && n is >= 1 and <= 24)
            return (ushort)(0x70 + n - 1);
        return null;
    }

    /// <summary>
    /// Keys that sit outside the numeric keypad and need KEYEVENTF_EXTENDEDKEY, so an arrow is not
    /// read as keypad 4/6/8/2.
    /// </summary>
    public static bool IsExtended(ushort vk) => vk is >= 0x21 and <= 0x28 or 0x2D or 0x2E or 0x5B or 0x5D;

    /// <summary>
    /// A screen pixel as MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_VIRTUALDESK coordinates. Windows turns
    /// those back into pixels as (a * size) >> 16, so the smallest a that lands on the pixel is
    /// taken (rounding up); points off the virtual desktop are clamped to its edge.
    /// </summary>
    public static (int X, int Y) ToAbsolute(int x, int y, RectInt virtualScreen) =>
        (Along(x - virtualScreen.X, virtualScreen.Width), Along(y - virtualScreen.Y, virtualScreen.Height));

    private static int Along(int offset, int size)
    {
        if (size <= 0) return 0;
        var pixel = Math.Clamp(offset, 0, size - 1);
        return (int)Math.Min(65535, ((long)pixel * 65536 + size - 1) / size);
    }
}
