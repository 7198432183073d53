using Zaltaria.Desktop.Windows;

namespace Zaltaria.Tests.DesktopWindows;

public class WindowsAppWindowRulesTests
{
    /// <summary>
    /// The tool-window and cloaked flags are fixed to false, so only size, ownership and minimized
    /// state vary.
    /// </summary>
    private static bool Listed(string exe, string cls, string title, int w = 800, int h = 600, bool owned = false, bool minimized = false) =>
        WindowsAppWindowRules.ShouldListInAppDock(exe, cls, title, w, h, owned, toolWindow: false, cloaked: false, minimized);

    [Fact]
    public void Dock_lists_app_and_folder_windows_and_skips_shell_hosts_and_popups()
    {
        Assert.True(Listed("notepad.exe", "Notepad", "notes.txt - Notepad"));
        Assert.True(Listed("explorer.exe", "CabinetWClass", "Downloads"));
        // Shell hosts are skipped by window class even when owned by explorer.exe.
        Assert.False(Listed("explorer.exe", "Progman", "Program Manager"));
        Assert.False(Listed("explorer.exe", "XamlExplorerHostIslandWindow", "Program Manager"));
        // Frame-host windows are skipped even with a normal title.
        Assert.False(Listed("ApplicationFrameHost.exe", "ApplicationFrameWindow", "Settings"));
        // A title of only whitespace counts as no title.
        Assert.False(Listed("notepad.exe", "Notepad", "  "));
        Assert.False(WindowsAppWindowRules.ShouldListInAppDock("notepad.exe", "Notepad", "x", 800, 600, false, toolWindow: true, cloaked: false));
        // Owned windows get the larger tiny limit; minimized windows are never tiny.
        Assert.False(Listed("app.exe", "Popup", "tip", 150, 60, owned: true));
        Assert.True(Listed("app.exe", "Popup", "tip", 150, 60, owned: false));
        Assert.True(Listed("app.exe", "Main", "App", 40, 20, minimized: true));
    }

    [Fact]
    public void Terminal_tab_ids_split_and_join()
    {
        // The tab name is trimmed and its "~" becomes a space, since "~" separates the window
        // token from the tab.
        var id = WindowsAppWindowRules.WithTab("0x1A2B", " build~log ");
        Assert.Equal("0x1A2B~build log", id);
        Assert.Equal("0x1A2B", WindowsAppWindowRules.HwndToken(id));
        Assert.Equal("build log", WindowsAppWindowRules.TabToken(id));
        // An empty tab part after the separator yields null.
        Assert.Null(WindowsAppWindowRules.TabToken("0x1A2B~"));
        Assert.Equal("0x1A2B", WindowsAppWindowRules.HwndToken("0x1A2B"));
    }

    [Fact]
    public void List_name_strips_terminal_suffix_and_falls_back()
    {
        Assert.Equal("pwsh", WindowsAppWindowRules.WindowListName("pwsh — Windows Terminal Host"));
        // A blank title falls back to the trimmed second argument; with no fallback the name is
        // "App".
        Assert.Equal("Terminal", WindowsAppWindowRules.WindowListName(" ", " Terminal "));
        Assert.Equal("App", WindowsAppWindowRules.WindowListName(""));
        // explorer.exe with CabinetWClass is named File Explorer whatever its title.
        Assert.Equal("File Explorer", WindowsAppWindowRules.DisplayAppName("explorer.exe", "Docs", "CabinetWClass"));
    }
}
