using System.Drawing;
using System.Runtime.Versioning;

namespace Zaltaria.Host.Tray;

/// <summary>
/// Tray and balloon icons from PNG art (<c>wwwroot/icons</c>); the caller destroys each handle.
/// </summary>
[SupportedOSPlatform("windows")]
public static class BrandIcons
{
    /// <summary>
    /// The PNG at path, else the embedded resource of that name; IntPtr.Zero when neither holds an
    /// image, so the tray shows the stock application icon.
    /// </summary>
    public static IntPtr LoadTrayIcon(string path, string embeddedPngName)
    {
        using var png = File.Exists(path)
            ? File.OpenRead(path)
            : typeof(BrandIcons).Assembly.GetManifestResourceStream(embeddedPngName);
        if (png is null) return IntPtr.Zero;
        try
        {
            using var bitmap = new Bitmap(png);
            return bitmap.GetHicon();
        }
        catch (ArgumentException)
        {
            return IntPtr.Zero;
        }
    }

    /// <summary>The large balloon icon, beside the tray icons in the install's wwwroot.</summary>
    public static IntPtr LoadLogomarkIcon() =>
        LoadTrayIcon(Path.Combine(AppContext.BaseDirectory, "wwwroot", "icons", "elvitia-logomark.png"), "Zaltaria.Host.Brand.logomark.png");
}
