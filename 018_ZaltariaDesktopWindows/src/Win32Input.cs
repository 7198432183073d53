using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Zaltaria.Abstractions.Desktop;
using Zaltaria.Abstractions.Errors;
using Zaltaria.Abstractions.Identity;
using Zaltaria.Desktop.Windows.Native;

namespace Zaltaria.Desktop.Windows;

/// <summary>
/// Synthetic mouse and keyboard input through SendInput, at screen pixels of the virtual desktop.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class Win32Input
{
    /// <summary>The bounding rectangle of all monitors, in screen pixels.</summary>
    public static RectInt VirtualScreen() => new(
        User32.GetSystemMetrics(User32.SM_XVIRTUALSCREEN), User32.GetSystemMetrics(User32.SM_YVIRTUALSCREEN),
        User32.GetSystemMetrics(User32.SM_CXVIRTUALSCREEN), User32.GetSystemMetrics(User32.SM_CYVIRTUALSCREEN));

    public static void MoveTo(int x, int y)
    {
        var (ax, ay) = Win32InputMap.ToAbsolute(x, y, VirtualScreen());
        Send(Mouse(User32.MOUSEEVENTF_MOVE | User32.MOUSEEVENTF_ABSOLUTE | User32.MOUSEEVENTF_VIRTUALDESK, 0, ax, ay));
    }

    public static void Button(MouseButton button, bool down) => Send(Mouse(button switch
    {
        MouseButton.Right => down ? User32.MOUSEEVENTF_RIGHTDOWN : User32.MOUSEEVENTF_RIGHTUP,
        MouseButton.Middle => down ? User32.MOUSEEVENTF_MIDDLEDOWN : User32.MOUSEEVENTF_MIDDLEUP,
        _ => down ? User32.MOUSEEVENTF_LEFTDOWN : User32.MOUSEEVENTF_LEFTUP,
    }, 0));

    /// <summary>Wheel deltas in Windows units (120 a notch); positive dy scrolls down, positive dx right.</summary>
    public static void Wheel(int dx, int dy)
    {
        if (dy != 0) Send(Mouse(User32.MOUSEEVENTF_WHEEL, -dy));
        if (dx != 0) Send(Mouse(User32.MOUSEEVENTF_HWHEEL, dx));
    }

    /// <summary>Modifiers go down before the key and come up after it, in reverse order.</summary>
    public static void Key(KeySpec key, KeyPhase phase)
    {
        var mods = (key.Modifiers ?? []).Select(m => Win32InputMap.VirtualKey(m)
            ?? throw new InvalidOperationException($"{ZaltariaErrorCode.ValidationError}: Unknown modifier '{m}'.")).ToList();
        var vk = Win32InputMap.VirtualKey(key.Key) ?? LayoutKey(key.Key, mods);
        var inputs = new List<User32.INPUT>();
        if (phase != KeyPhase.Up)
            inputs.AddRange(mods.Append(vk).Select(k => KeyInput(k, up: false)));
        if (phase != KeyPhase.Down)
            inputs.AddRange(mods.Append(vk).Reverse().Select(k => KeyInput(k, up: true)));
        Send([.. inputs]);
    }

    /// <summary>Each character as a Unicode key press; line breaks as Enter.</summary>
    public static void Text(string text)
    {
        var inputs = new List<User32.INPUT>();
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') continue;
            if (text[i] is '\r' or '\n')
            {
                inputs.Add(KeyInput(0x0D, up: false));
                inputs.Add(KeyInput(0x0D, up: true));
                continue;
            }
            inputs.Add(UnicodeInput(text[i], up: false));
            inputs.Add(UnicodeInput(text[i], up: true));
        }
        if (inputs.Count > 0) Send([.. inputs]);
    }

    /// <summary>A single character the map does not name, through the current keyboard layout; a
    /// layout that needs Shift for it adds Shift.</summary>
    private static ushort LayoutKey(string key, List<ushort> mods)
    {
        var scan = key.Length == 1 ? User32.VkKeyScanW(key[0]) : (short)-1;
        if (scan == -1)
            throw new InvalidOperationException($"{ZaltariaErrorCode.ValidationError}: Unknown key '{key}'.");
        if ((scan & 0x100) != 0 && !mods.Contains(0x10)) mods.Add(0x10);
        return (ushort)(scan & 0xFF);
    }

    private static User32.INPUT Mouse(uint flags, int data, int dx = 0, int dy = 0) => new()
    {
        type = User32.INPUT_MOUSE,
        u = new User32.INPUTUNION { mi = new User32.MOUSEINPUT { dx = dx, dy = dy, mouseData = data, dwFlags = flags } },
    };

    private static User32.INPUT KeyInput(ushort vk, bool up) => new()
    {
        type = User32.INPUT_KEYBOARD,
        u = new User32.INPUTUNION
        {
            ki = new User32.KEYBDINPUT
            {
                wVk = vk,
                dwFlags = (up ? User32.KEYEVENTF_KEYUP : 0) | (Win32InputMap.IsExtended(vk) ? User32.KEYEVENTF_EXTENDEDKEY : 0),
            },
        },
    };

    private static User32.INPUT UnicodeInput(char c, bool up) => new()
    {
        type = User32.INPUT_KEYBOARD,
        u = new User32.INPUTUNION
        {
            ki = new User32.KEYBDINPUT { wScan = c, dwFlags = User32.KEYEVENTF_UNICODE | (up ? User32.KEYEVENTF_KEYUP : 0) },
        },
    };

    /// <summary>
    /// SendInput inserts fewer events than given when another thread blocks input or the target
    /// runs at a higher integrity level (UIPI).
    /// </summary>
    private static void Send(params User32.INPUT[] inputs)
    {
        if (User32.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<User32.INPUT>()) != inputs.Length)
            throw new InvalidOperationException($"{ZaltariaErrorCode.PermissionDenied}: SendInput was blocked (error {Marshal.GetLastWin32Error()}).");
    }
}
