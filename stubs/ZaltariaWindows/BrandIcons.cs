// Stand-in for the tray icon loader (PNG -> HICON via GDI+/user32) that 014's tray names. No
// Windows shell here: no icon handle is made, so the tray falls back to the stock icon.
namespace Zaltaria.Host.Tray;

public static class BrandIcons
{
    public static IntPtr LoadTrayIcon(string path, string embeddedPngName) => IntPtr.Zero;

    public static IntPtr LoadLogomarkIcon() => IntPtr.Zero;
}
