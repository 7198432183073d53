using System.Runtime.InteropServices;

namespace Zaltaria.Desktop.Windows.Native;

internal static class Gdi32
{
    [DllImport("gdi32.dll")] public static extern bool DeleteObject(nint hObject);
}
