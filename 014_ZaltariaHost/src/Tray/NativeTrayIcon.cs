/*
 * Shows a Windows notification-area icon owned by a hidden 1×1 popup window, and runs that
 * window's message loop on the calling thread. The constructor registers the window class, creates
 * the window and adds the icon. RunLoop then dispatches clicks, menu commands, timer ticks and
 * posted messages to WndProc until WM_QUIT arrives. Session changes and update text from other
 * threads are posted to the window, so ApplyLive and ShowBalloon run on the loop thread. Dispose
 * removes the icon, destroys the window and frees the loaded icon handles.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace Zaltaria.Host.Tray;

[SupportedOSPlatform("windows")]
internal sealed class NativeTrayIcon : IDisposable
{
    /// <summary>
    /// Win32 message, notify-icon and style values. The WmApp-based ids are private messages this
    /// window posts to itself, and the Cmd values are menu item ids echoed back in WM_COMMAND.
    /// </summary>
    private const int WmApp = 0x8000;
    private const int WmTray = WmApp + 1;
    private const int WmCommand = 0x0111;
    private const int WmDestroy = 0x0002;
    private const int WmLButtonUp = 0x0202;
    private const int WmRButtonUp = 0x0205;
    private const int WmContextMenu = 0x007B;
    private const int NinSelect = 0x0400;
    private const int NimAdd = 0x00000000;
    private const int NimModify = 0x00000001;
    private const int NimDelete = 0x00000002;
    private const int NimSetVersion = 0x00000004;
    private const int NotifyIconVersion4 = 4;
    private const int NifMessage = 0x0000_0001;
    private const int NifIcon = 0x0000_0002;
    private const int NifTip = 0x0000_0004;
    private const int NifShowTip = 0x0000_0080;
    private const uint WsPopup = 0x8000_0000;
    private const uint WsExToolwindow = 0x0000_0080;
    private const uint WsExNoActivate = 0x0800_0000;
    private const int CmdOpen = 1001;
    private const int CmdQuit = 1003;
    private const int CmdPause = 1004;
    private const int CmdUpdate = 1005;
    private const int CmdSharedFiles = 1007;
    private const int MfGrayed = 0x0001;
    private const int WmSetLive = WmApp + 2;
    private const int WmTrayStatus = WmApp + 3;
    private const int NifInfo = 0x0000_0010;
    private const uint NiifUser = 0x0000_0004;
    private const uint NiifLargeIcon = 0x0000_0020;
    private const int WmTimer = 0x0113;
    /// <summary>
    /// Id of the one-shot timer that shows the post-update balloon; WndProc compares against the
    /// same value 1.
    /// </summary>
    private static readonly UIntPtr TimerUpdateComplete = (UIntPtr)1;

    private readonly string _listenUrl;
    private readonly Action _quit;
    private readonly Func<Task> _drainHost;
    private readonly DesktopRemoteGate _remote;
    private readonly FileShareGate _files;
    private readonly HostUpdateService _updates;
    private readonly ILogger _logger;
    /// <summary>
    /// Holding the delegate in a field keeps it reachable for the garbage collector while native
    /// code still calls it through the window class.
    /// </summary>
    private readonly Native.WndProc _wndProc;
    private IntPtr _hwnd;
    private IntPtr _icon;
    private readonly IntPtr _iconIdle;
    private readonly IntPtr _iconLive;
    private readonly IntPtr _iconLogomark;
    private bool _added;
    private bool _live;
    /// <summary>
    /// Set while an update check runs, so a second "Check for updates" is ignored and the menu item
    /// is grayed.
    /// </summary>
    private bool _updateBusy;

    public NativeTrayIcon(
        string listenUrl,
        string contentRoot,
        RemoteSessionTracker sessions,
        DesktopRemoteGate remote,
        FileShareGate files,
        HostUpdateService updates,
        ILogger logger,
        Action quit,
        Func<Task> drainHost)
    {
        _listenUrl = listenUrl;
        _quit = quit;
        _drainHost = drainHost;
        _remote = remote;
        _files = files;
        _updates = updates;
        _logger = logger;
        _wndProc = WndProc;
        _iconIdle = BrandIcons.LoadTrayIcon(
            Path.Combine(contentRoot, "wwwroot", "icons", "elvitia-tray-idle.png"),
            embeddedPngName: "Zaltaria.Host.Brand.tray-idle.png");
        _iconLive = BrandIcons.LoadTrayIcon(
            Path.Combine(contentRoot, "wwwroot", "icons", "elvitia-tray-live.png"),
            embeddedPngName: "Zaltaria.Host.Brand.tray-live.png");
        _iconLogomark = BrandIcons.LoadLogomarkIcon();
        // Falls back to the stock application icon when the idle image failed to load, so the
        // shell always gets some icon.
        _icon = _iconIdle != IntPtr.Zero ? _iconIdle : Native.LoadIconW(IntPtr.Zero, Native.IdiApplication);

        var hInstance = Native.GetModuleHandleW(null);
        var wc = new Native.WNDCLASS
        {
            lpfnWndProc = _wndProc,
            hInstance = hInstance,
            lpszClassName = "Zaltaria.Host.TrayWnd",
        };
        Native.RegisterClassW(ref wc);

        // A hidden 1×1 tool window that never activates. It exists only to receive tray callbacks
        // and posted messages, and it is the hWnd every NOTIFYICONDATAW carries.
        _hwnd = Native.CreateWindowExW(
            WsExToolwindow | WsExNoActivate,
            wc.lpszClassName,
            "ZALTARIA",
            WsPopup,
            0, 0, 1, 1,
            IntPtr.Zero,
            IntPtr.Zero,
            hInstance,
            IntPtr.Zero);

        var nid = NewNid();
        nid.uFlags = NifMessage | NifIcon | NifTip | NifShowTip;
        nid.uCallbackMessage = WmTray;
        nid.hIcon = _icon;
        nid.szTip = "ZALTARIA — click to open";
        nid.szInfo = "";
        nid.szInfoTitle = "";
        _added = Native.Shell_NotifyIconW(NimAdd, ref nid);
        // Read immediately after the add, so no intervening call overwrites the error code that
        // gets logged and shown.
        var nimError = Native.GetLastError();
        logger.LogInformation(
            "Tray NIM_ADD hwnd={Hwnd} icon={Icon} ok={Ok} lastError={Error} sta={Sta}",
            _hwnd, _icon, _added, nimError, Thread.CurrentThread.GetApartmentState());
        if (_added)
        {
            // Version 4 makes the shell put the event (click, NIN_SELECT, context menu) in the low
            // word of lParam, which is what WndProc decodes.
            nid.uVersion = NotifyIconVersion4;
            _ = Native.Shell_NotifyIconW(NimSetVersion, ref nid);

            // After a completed update, the balloon is delayed 800 ms by a timer rather than shown
            // during construction.
            if (HostUpdateService.ConsumeUpdateComplete())
            {
                _ = Native.SetTimer(_hwnd, TimerUpdateComplete, 800, IntPtr.Zero);
            }
        }
        else
        {
            // Failure is reported but the object stays usable; ApplyLive, ShowBalloon and Dispose
            // all check _added before touching the shell.
            Native.MessageBoxW(
                IntPtr.Zero,
                $"Could not add the ZALTARIA tray icon (error {nimError}, hwnd={_hwnd}).",
                "ZALTARIA",
                0x10);
        }

        // The event may fire on any thread, so the flag travels as wParam 1 or 0 to the window,
        // and ApplyLive then runs on the loop thread.
        sessions.Changed += live => Native.PostMessageW(_hwnd, WmSetLive, live ? 1 : 0, 0);
        // Catches a remote connection that was already live before this subscription existed.
        if (sessions.IsRemoteConnected)
        {
            ApplyLive(true);
        }
    }

    /// <summary>
    /// Records the state even when no icon can be shown. The live icon is used only if it loaded,
    /// otherwise the idle one; if neither loaded, the current icon and tip stay as they are.
    /// </summary>
    private void ApplyLive(bool live)
    {
        _live = live;
        var ico = live && _iconLive != IntPtr.Zero ? _iconLive : _iconIdle;
        if (ico == IntPtr.Zero)
        {
            return;
        }

        _icon = ico;
        if (!_added)
        {
            return;
        }

        var nid = NewNid();
        nid.uFlags = NifIcon | NifTip | NifShowTip;
        nid.hIcon = _icon;
        nid.szTip = live ? "ZALTARIA — remote connected" : "ZALTARIA — idle";
        nid.szInfo = "";
        nid.szInfoTitle = "";
        _ = Native.Shell_NotifyIconW(NimModify, ref nid);
    }

    /// <summary>
    /// Blocks the calling thread. GetMessageW returns 0 on WM_QUIT and -1 on error, and either ends
    /// the loop, so this must run on the thread that created the window.
    /// </summary>
    public void RunLoop()
    {
        while (Native.GetMessageW(out var msg, IntPtr.Zero, 0, 0) > 0)
        {
            _ = Native.TranslateMessage(ref msg);
            _ = Native.DispatchMessageW(ref msg);
        }
    }

    private IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        if (msg == WmTray)
        {
            // With version 4 the low word is the event: a left click or keyboard select opens the
            // UI, and a right click or the context-menu key shows the menu.
            var lo = (int)(lParam.ToInt64() & 0xFFFF);
            if (lo == WmLButtonUp || lo == NinSelect)
            {
                WindowsTrayHost.OpenUi(_listenUrl);
            }
            else if (lo == WmContextMenu || lo == WmRButtonUp)
            {
                ShowMenu();
            }

            return IntPtr.Zero;
        }

        if (msg == WmCommand)
        {
            // Menu ids arrive in the low word of wParam.
            var cmd = wParam.ToInt32() & 0xFFFF;
            switch (cmd)
            {
                case CmdOpen:
                    WindowsTrayHost.OpenUi(_listenUrl);
                    break;
                case CmdQuit:
                    // The quit is marked and a service stop requested before the quit delegate
                    // stops the host and posts WM_QUIT, which ends RunLoop.
                    UserQuit.Mark();
                    if (OperatingSystem.IsWindows())
                    {
                        WindowsServiceInstaller.RequestStopNoWait();
                    }
                    _quit();
                    break;
                case CmdPause:
                    _remote.SetPaused(!_remote.IsPaused);
                    break;
                case CmdSharedFiles:
                    OpenSharedFiles();
                    break;
                case CmdUpdate:
                    // Repeat clicks are dropped while an update runs. The task is not awaited here
                    // so the message loop keeps pumping, and the flag is cleared in
                    // ApplyUpdateAsync's finally.
                    if (!_updateBusy)
                    {
                        _updateBusy = true;
                        ShowBalloon("ZALTARIA", "Checking for updates…");
                        _ = ApplyUpdateAsync();
                    }
                    break;
            }

            return IntPtr.Zero;
        }

        if (msg == WmTimer && wParam == (IntPtr)1)
        {
            _ = Native.KillTimer(hWnd, TimerUpdateComplete);
            ShowBalloon("ZALTARIA", "Update Complete");
            return IntPtr.Zero;
        }

        if (msg == WmTrayStatus)
        {
            // wParam is the GCHandle allocated in QueueBalloon, and freeing it here completes the
            // ownership handoff; a non-string target shows an empty balloon.
            var handle = GCHandle.FromIntPtr(wParam);
            var text = handle.Target as string ?? "";
            handle.Free();
            ShowBalloon("ZALTARIA", text);
            return IntPtr.Zero;
        }

        if (msg == WmSetLive)
        {
            ApplyLive(wParam != IntPtr.Zero);
            return IntPtr.Zero;
        }

        if (msg == WmDestroy)
        {
            // Ends RunLoop whenever the window is destroyed.
            Native.PostQuitMessage(0);
            return IntPtr.Zero;
        }

        return Native.DefWindowProcW(hWnd, msg, wParam, lParam);
    }

    private void OpenSharedFiles()
    {
        try
        {
            Directory.CreateDirectory(_files.SharedFolder);
            Process.Start(new ProcessStartInfo
            {
                FileName = _files.SharedFolder,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Open shared files folder failed.");
        }
    }

    /// <summary>
    /// Builds a fresh menu on every right click so the pause label and the grayed update item
    /// reflect current state, then destroys it after TrackPopupMenu returns.
    /// </summary>
    private void ShowMenu()
    {
        var menu = Native.CreatePopupMenu();
        _ = Native.AppendMenuW(menu, 0, CmdOpen, "Open ZALTARIA");
        _ = Native.AppendMenuW(menu, 0, CmdPause, _remote.IsPaused ? "Resume remote" : "Pause remote");
        _ = Native.AppendMenuW(menu, 0, CmdSharedFiles, "Open shared files");
        _ = Native.AppendMenuW(menu, _updateBusy ? (uint)MfGrayed : 0u, CmdUpdate, "Check for updates");
        // 0x0800 is the Win32 separator flag; the 1006 item below is a disabled version line with
        // no handler.
        _ = Native.AppendMenuW(menu, 0x0800, IntPtr.Zero, string.Empty);
        _ = Native.AppendMenuW(menu, MfGrayed, 1006, "Version " + ZaltariaVersion.Current);
        _ = Native.AppendMenuW(menu, 0, CmdQuit, "Quit");

        _ = Native.GetCursorPos(out var pt);
        var foreground = Native.GetForegroundWindow();
        var fgThread = Native.GetWindowThreadProcessId(foreground, out _);
        var thisThread = Native.GetCurrentThreadId();
        // Temporarily joining the foreground thread's input lets SetForegroundWindow succeed,
        // which lets the menu close when the user clicks elsewhere. It is skipped when there is no
        // foreground thread or when that thread is this one.
        var attached = fgThread != 0 && fgThread != thisThread && Native.AttachThreadInput(thisThread, fgThread, true);
        _ = Native.SetForegroundWindow(_hwnd);

        _ = Native.TrackPopupMenu(
            menu,
            Native.TpmRightButton | Native.TpmBottomAlign,
            pt.X,
            pt.Y,
            0,
            _hwnd,
            IntPtr.Zero);
        // Posting an empty message after tracking lets the next click behave normally once the
        // menu is dismissed.
        _ = Native.PostMessageW(_hwnd, 0, IntPtr.Zero, IntPtr.Zero);

        if (attached)
        {
            _ = Native.AttachThreadInput(thisThread, fgThread, false);
        }

        _ = Native.DestroyMenu(menu);
    }

    private async Task ApplyUpdateAsync()
    {
        try
        {
            // ConfigureAwait(false) lets the continuation resume off the loop thread, which is why
            // results are posted with QueueBalloon rather than shown directly.
            var status = await _updates.CheckAndApplyAsync(_drainHost, QueueBalloon).ConfigureAwait(false);
            // Unrecognized statuses yield null and add no balloon beyond any text the update
            // service queued itself.
            var note = status switch
            {
                "not_installed" => "Updates apply only to a Velopack install (not dotnet run).",
                "up_to_date" => "ZALTARIA is up to date.",
                "no_feed" => "No update feed on FenbeTix yet.",
                _ => null,
            };
            if (note is not null)
            {
                QueueBalloon(note);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Update check failed.");
            // The exception message itself becomes the balloon text, later cut to 255 characters.
            QueueBalloon(ex.Message);
        }
        finally
        {
            _updateBusy = false;
        }
    }

    /// <summary>
    /// Wraps the string in a GCHandle and posts its pointer as wParam. The WmTrayStatus handler
    /// frees it when the post succeeds, and a failed post frees it here.
    /// </summary>
    private void QueueBalloon(string text)
    {
        var handle = GCHandle.Alloc(text);
        if (!Native.PostMessageW(_hwnd, WmTrayStatus, GCHandle.ToIntPtr(handle), 0))
        {
            handle.Free();
        }
    }

    /// <summary>
    /// Reuses the icon and the tip matching _live, so the modify does not revert them, and uses the
    /// logomark as the balloon image when it loaded. Example: a 300-character message is cut to its
    /// first 255 characters to fit the fixed szInfo buffer.
    /// </summary>
    private void ShowBalloon(string title, string text)
    {
        if (!_added)
        {
            return;
        }

        var nid = NewNid();
        nid.uFlags = NifIcon | NifTip | NifShowTip | NifInfo;
        nid.hIcon = _icon;
        nid.szTip = _live ? "ZALTARIA — remote connected" : "ZALTARIA — idle";
        nid.szInfoTitle = Truncate(title, 63);
        nid.szInfo = Truncate(text, 255);
        nid.dwInfoFlags = NiifUser | NiifLargeIcon;
        nid.hBalloonIcon = _iconLogomark != IntPtr.Zero ? _iconLogomark : _icon;
        _ = Native.Shell_NotifyIconW(NimModify, ref nid);
    }

    private static string Truncate(string value, int max) =>
        value.Length <= max ? value : value[..max];

    /// <summary>
    /// hWnd plus uID 1 identify this single icon to the shell, so add, modify and delete all target
    /// the same entry.
    /// </summary>
    private Native.NOTIFYICONDATAW NewNid() =>
        new()
        {
            cbSize = Marshal.SizeOf<Native.NOTIFYICONDATAW>(),
            hWnd = _hwnd,
            uID = 1,
        };

    /// <summary>
    /// Removes the shell icon before destroying its owning window, then frees the three loaded
    /// icons; the stock fallback icon is not destroyed.
    /// </summary>
    public void Dispose()
    {
        if (_added)
        {
            var nid = NewNid();
            _ = Native.Shell_NotifyIconW(NimDelete, ref nid);
            _added = false;
        }

        if (_hwnd != IntPtr.Zero)
        {
            _ = Native.DestroyWindow(_hwnd);
            _hwnd = IntPtr.Zero;
        }

        if (_iconIdle != IntPtr.Zero)
        {
            _ = Native.DestroyIcon(_iconIdle);
        }

        if (_iconLive != IntPtr.Zero)
        {
            _ = Native.DestroyIcon(_iconLive);
        }

        if (_iconLogomark != IntPtr.Zero)
        {
            _ = Native.DestroyIcon(_iconLogomark);
        }
    }
}
