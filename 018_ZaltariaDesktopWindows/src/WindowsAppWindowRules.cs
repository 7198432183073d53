using System.Diagnostics;

namespace Zaltaria.Desktop.Windows;

/// <summary>
/// Filters and labels for Alt-Tab-style app dock entries.
/// </summary>
public static class WindowsAppWindowRules
{
    /// <summary>
    /// Windows Terminal tab rows use <c>HWND~TabId</c> so each tab can focus independently.
    /// </summary>
    public static string HwndToken(string nativeId)
    {
        // Returns the part before the first '~', or the whole id when there is no tab part.
        if (string.IsNullOrWhiteSpace(nativeId))
            return "";
        var sep = nativeId.IndexOf('~');
        return sep >= 0 ? nativeId[..sep] : nativeId;
    }

    public static string? TabToken(string nativeId)
    {
        if (string.IsNullOrWhiteSpace(nativeId))
            return null;
        var sep = nativeId.IndexOf('~');
        // A trailing '~' with nothing after it yields null, not an empty tab.
        return sep >= 0 && sep < nativeId.Length - 1 ? nativeId[(sep + 1)..] : null;
    }

    public static string WithTab(string hwndHex, string tab) =>
        hwndHex + "~" + tab.Replace("~", " ").Trim();

    public static string WindowListName(string title, string? appName = null)
    {
        var t = (title ?? "").Trim();
        // Removes only the first matching Terminal suffix; an empty result falls back to the app
        // name, then "App".
        foreach (var suffix in new[] { " — Windows Terminal", " - Windows Terminal", " — Windows Terminal Host", " - Windows Terminal Host" })
        {
            if (t.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                t = t[..^suffix.Length].Trim();
                break;
            }
        }

        return string.IsNullOrWhiteSpace(t)
            ? (string.IsNullOrWhiteSpace(appName) ? "App" : appName.Trim())
            : t;
    }

    /// <summary>
    /// Whether a top-level window belongs in the dock.
    /// <paramref name="minimized"/> windows may be small (real app windows before shrink).
    /// </summary>
    public static bool ShouldListInAppDock(
        string exe,
        string windowClass,
        string title,
        int width,
        int height,
        bool owned,
        bool toolWindow,
        bool cloaked,
        bool minimized = false)
    {
        // Checks are ordered cheapest first. Any true exclusion returns false straight away.
        if (cloaked || toolWindow)
            return false;
        if (string.IsNullOrWhiteSpace(title))
            return false;
        if (IsShellWindowClass(windowClass))
            return false;
        var fileName = FileName(exe);
        if (IsHiddenHostExe(fileName))
            return false;
        // Explorer hosts the desktop and taskbar too; only real folder windows are listed.
        if (IsExplorerExe(fileName) && !IsFileExplorer(fileName, windowClass, title, width, height, owned))
            return false;

        // Skip tiny helper/popup surfaces.
        // Never apply to minimized windows.
        if (!minimized && IsTinyPopup(width, height, owned))
            return false;

        return true;
    }

    public static string DisplayAppName(string exe, string title, string windowClass, string? path = null)
    {
        var file = FileName(exe);
        // 800x600 stands in for a size that passes the tiny-popup check, since only the class and
        // title matter here.
        if (IsFileExplorer(file, windowClass, title, 800, 600, owned: false))
            return "File Explorer";

        var fromFile = TryFileDescription(path, file);
        if (!string.IsNullOrWhiteSpace(fromFile))
            return fromFile!;

        // Reached only when the file has no useful description.
        if (file.Equals("Taskmgr.exe", StringComparison.OrdinalIgnoreCase))
            return "Task Manager";

        var noExt = Path.GetFileNameWithoutExtension(file);
        if (!string.IsNullOrWhiteSpace(noExt))
            return noExt;

        if (!string.IsNullOrWhiteSpace(title))
            return title.Trim();

        return "App";
    }

    public static bool IsTinyPopup(int width, int height, bool owned)
    {
        // An unknown or zero size never counts as tiny.
        if (width <= 0 || height <= 0)
            return false;
        // Owned windows get the larger limit, e.g. a 150x60 owned window is tiny but a 150x60
        // unowned one is not.
        if (owned && width < 160 && height < 72)
            return true;
        if (width < 80 || height < 48)
            return true;
        return false;
    }

    public static bool IsFileExplorer(
        string exe,
        string windowClass,
        string title,
        int width,
        int height,
        bool owned)
    {
        if (!IsExplorerExe(exe))
            return false;
        // Passes owned false so only the general 80x48 limit applies.
        if (IsShellWindowClass(windowClass) || owned || IsTinyPopup(width, height, owned: false))
            return false;

        // Traditional Explorer windows.
        if (string.Equals(windowClass, "CabinetWClass", StringComparison.OrdinalIgnoreCase)
            || string.Equals(windowClass, "ExploreWClass", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Win11 UWP host for Explorer — exclude desktop host title.
        return string.Equals(windowClass, "XamlExplorerHostIslandWindow", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(title)
            && !title.Equals("Program Manager", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Hosts that expose many tiny windows.</summary>
    public static bool IsHiddenHostExe(string exe)
    {
        var file = FileName(exe);
        return file.Equals("ApplicationFrameHost.exe", StringComparison.OrdinalIgnoreCase)
            || file.Equals("SearchHost.exe", StringComparison.OrdinalIgnoreCase)
            || file.Equals("SearchApp.exe", StringComparison.OrdinalIgnoreCase)
            || file.Equals("ShellExperienceHost.exe", StringComparison.OrdinalIgnoreCase)
            || file.Equals("StartMenuExperienceHost.exe", StringComparison.OrdinalIgnoreCase)
            || file.Equals("TextInputHost.exe", StringComparison.OrdinalIgnoreCase)
            || file.Equals("RuntimeBroker.exe", StringComparison.OrdinalIgnoreCase)
            || file.Equals("sihost.exe", StringComparison.OrdinalIgnoreCase)
            || file.Equals("dwm.exe", StringComparison.OrdinalIgnoreCase)
            || file.Equals("conhost.exe", StringComparison.OrdinalIgnoreCase)
            || file.Equals("dllhost.exe", StringComparison.OrdinalIgnoreCase)
            || file.Equals("LockApp.exe", StringComparison.OrdinalIgnoreCase)
            || file.Equals("ScreenClippingHost.exe", StringComparison.OrdinalIgnoreCase)
            || file.Equals("Widgets.exe", StringComparison.OrdinalIgnoreCase)
            || file.Equals("WidgetBoard.exe", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsShellWindowClass(string windowClass)
    {
        // Compared in upper case, so class name matching ignores case.
        return !string.IsNullOrWhiteSpace(windowClass) && windowClass.ToUpperInvariant() switch
        {
            "PROGMAN" => true,
            "WORKERW" => true,
            "SHELL_TRAYWND" => true,
            "SHELL_SECONDARYTRAYWND" => true,
            "NOTIFYICONOVERFLOWWINDOW" => true,
            "TRAYNOTIFYWND" => true,
            "TRAYCLOCKWCLASS" => true,
            "BUTTON" => true,
            "#32769" => true, // desktop shell window
            _ => false,
        };
    }

    public static bool IsExplorerExe(string exe) =>
        FileName(exe).Equals("explorer.exe", StringComparison.OrdinalIgnoreCase);

    public static bool IsApplicationFrameHost(string exe) =>
        FileName(exe).Equals("ApplicationFrameHost.exe", StringComparison.OrdinalIgnoreCase);

    public static bool IsWindowsTerminal(string exe, string windowClass)
    {
        var file = FileName(exe);
        if (file.Equals("WindowsTerminal.exe", StringComparison.OrdinalIgnoreCase)
            || file.Equals("OpenConsole.exe", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(windowClass)
            && windowClass.Contains("CASCADIA", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts a full path or a bare file name, so callers may pass either.
    /// </summary>
    private static string FileName(string exe)
    {
        if (string.IsNullOrWhiteSpace(exe))
            return "";
        return Path.GetFileName(exe.Trim());
    }

    /// <summary>
    /// A description equal to the generic host name or to the bare exe name adds nothing, so null
    /// is returned and the caller falls back.
    /// </summary>
    private static string? TryFileDescription(string? path, string file)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;

        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            var desc = info.FileDescription;
            if (string.IsNullOrWhiteSpace(desc))
                return null;
            desc = desc.Trim();
            if (desc.Equals("Host Process for Windows Apps", StringComparison.OrdinalIgnoreCase))
                return null;
            var baseName = Path.GetFileNameWithoutExtension(file);
            if (!string.IsNullOrWhiteSpace(baseName)
                && desc.Equals(baseName, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return desc;
        }
        catch
        {
            return null;
        }
    }
}
