using System.Runtime.InteropServices;

namespace Zaltaria.Desktop.Windows.Native;

internal static class Dwmapi
{
    public const int DWMWA_CLOAKED = 14;

    [DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(nint hwnd, int dwAttribute, out int pvAttribute, int cbAttribute);
}
