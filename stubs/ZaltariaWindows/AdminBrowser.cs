// Stand-in for the Windows admin-browser opener (shell-executes the host UI URL) that the tray
// host names. Opens the URL with the platform's default handler.
using System.Diagnostics;

namespace Zaltaria.Host.Tray;

public static class AdminBrowser
{
    public static void OpenUi(string listenUrl, string path = "/ui")
    {
        var url = listenUrl.TrimEnd('/') + path;
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
    }
}
