using System.Runtime.InteropServices;

namespace Zaltaria.Desktop.Windows.Native;

internal static class Shcore
{
    public const int MDT_EFFECTIVE_DPI = 0;

    [DllImport("shcore.dll")] public static extern int GetDpiForMonitor(nint hmonitor, int dpiType, out uint dpiX, out uint dpiY);
}
