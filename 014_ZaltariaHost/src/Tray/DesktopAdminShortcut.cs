using System.Runtime.Versioning;

namespace Zaltaria.Host.Tray;

[SupportedOSPlatform("windows")]
internal static class DesktopAdminShortcut
{
    public const string FileName = "ZALTARIA.url";

    /// <summary>
    /// Writes a desktop Internet shortcut to the admin UI, first deleting any ZALTARIA.lnk; a missing
    /// desktop folder makes this a no-op.
    /// </summary>
    public static void Ensure(string listenUrl)
    {
        var url = listenUrl.TrimEnd('/') + "/ui";
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (string.IsNullOrEmpty(desktop) || !Directory.Exists(desktop))
        {
            return;
        }

        foreach (var lnk in Directory.EnumerateFiles(desktop, "ZALTARIA.lnk"))
        {
            try
            {
                // A locked or read-only .lnk must not stop the .url shortcut from being written.
                File.Delete(lnk);
            }
            catch
            {
                // ignore
            }
        }

        var iconFile = FindPackIcon();
        // IconFile is only written when the icon exists, otherwise Explorer would show a broken
        // icon.
        var body = iconFile is null
            ? $"[InternetShortcut]\r\nURL={url}\r\n"
            : $"[InternetShortcut]\r\nURL={url}\r\nIconFile={iconFile}\r\nIconIndex=0\r\n";

        File.WriteAllText(Path.Combine(desktop, FileName), body);
    }

    /// <summary>
    /// Looks for Packaging\zaltaria.ico beside the running executable; any failure yields null so the
    /// shortcut falls back to the default icon.
    /// </summary>
    private static string? FindPackIcon()
    {
        try
        {
            var baseDir = Path.GetDirectoryName(Environment.ProcessPath);
            if (baseDir is null)
            {
                return null;
            }

            var ico = Path.Combine(baseDir, "Packaging", "zaltaria.ico");
            return File.Exists(ico) ? ico : null;
        }
        catch
        {
            return null;
        }
    }
}
