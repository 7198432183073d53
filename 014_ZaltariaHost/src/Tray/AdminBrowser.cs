using System.Diagnostics;

namespace Zaltaria.Host.Tray;

public static class AdminBrowser
{
    /// <summary>Opens the host UI in the default browser (shell-executes the URL).</summary>
    public static void OpenUi(string listenUrl, string path = "/ui")
    {
        var url = listenUrl.TrimEnd('/') + path;
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
    }
}
