using Zaltaria.Desktop.Windows.Native;

namespace Zaltaria.Desktop.Windows;

internal static class Win32WindowActivation
{
    /// <summary>
    /// Restores a minimized window, then tries to make it the foreground window. Returns whether it
    /// or a window of the same process ended up in front.
    /// </summary>
    public static bool TryActivate(nint hWnd)
    {
        if (!User32.IsWindow(hWnd))
            return false;

        if (User32.IsIconic(hWnd))
            _ = User32.ShowWindow(hWnd, User32.SW_RESTORE);
        else if (IsTargetActive(hWnd))
            return true;

        try
        {
            // Passing -1 (ASFW_ANY) lets any process set the foreground, and the lock is released
            // so SetForegroundWindow is less likely to be refused.
            _ = User32.AllowSetForegroundWindow(unchecked((uint)-1));
            _ = User32.LockSetForegroundWindow(User32.LSFW_UNLOCK);
        }
        catch
        {
        }

        var foreground = User32.GetForegroundWindow();
        var current = Kernel32.GetCurrentThreadId();
        var targetThread = User32.GetWindowThreadProcessId(hWnd, out _);
        var fgThread = foreground != 0
            ? User32.GetWindowThreadProcessId(foreground, out _)
            : 0U;
        var attachedFg = false;
        var attachedTarget = false;

        try
        {
            // Joining input queues with the foreground and target threads lets this thread move
            // focus between them. Each join is undone in finally only if it succeeded.
            if (fgThread != 0 && fgThread != current)
                attachedFg = User32.AttachThreadInput(current, fgThread, bAttach: true);
            if (targetThread != 0 && targetThread != current && targetThread != fgThread)
                attachedTarget = User32.AttachThreadInput(current, targetThread, bAttach: true);

            _ = User32.BringWindowToTop(hWnd);
            // Making the window topmost and then clearing it again raises it above the others
            // without leaving it pinned on top.
            _ = User32.SetWindowPos(
                hWnd,
                User32.HWND_TOPMOST,
                0,
                0,
                0,
                0,
                User32.SWP_NOMOVE | User32.SWP_NOSIZE | User32.SWP_SHOWWINDOW);
            _ = User32.SetWindowPos(
                hWnd,
                User32.HWND_NOTOPMOST,
                0,
                0,
                0,
                0,
                User32.SWP_NOMOVE | User32.SWP_NOSIZE | User32.SWP_SHOWWINDOW);
            _ = User32.SetForegroundWindow(hWnd);
            _ = User32.BringWindowToTop(hWnd);
            _ = User32.SetFocus(hWnd);
        }
        finally
        {
            if (attachedTarget)
                _ = User32.AttachThreadInput(current, targetThread, bAttach: false);
            if (attachedFg)
                _ = User32.AttachThreadInput(current, fgThread, bAttach: false);
        }

        return IsTargetActive(hWnd);
    }

    public static bool TryActivateIfInputAllowed(nint hWnd)
    {
        // A limited process cannot send input to a window that blocks synthetic input, so it only
        // restores the window and reports failure.
        if (WindowsIntegrity.CurrentIsLimited()
            && WindowsIntegrity.WindowBlocksSyntheticInput(hWnd))
        {
            if (User32.IsIconic(hWnd))
                _ = User32.ShowWindow(hWnd, User32.SW_RESTORE);
            return false;
        }

        return TryActivate(hWnd);
    }

    /// <summary>
    /// When the foreground blocks synthetic input, activates the top-level window at the given
    /// screen point, unless that window blocks input too.
    /// </summary>
    public static void StealForegroundFromBlockedWindow(int screenX, int screenY)
    {
        if (!WindowsIntegrity.ForegroundBlocksSyntheticInput())
            return;

        var pt = new User32.POINT { X = screenX, Y = screenY };
        var underCursor = User32.WindowFromPoint(pt);
        if (underCursor == 0)
            return;

        var root = User32.GetAncestor(underCursor, User32.GA_ROOT);
        if (root == 0)
            root = underCursor;
        if (WindowsIntegrity.WindowBlocksSyntheticInput(root))
            return;

        _ = TryActivate(root);
    }

    public static bool IsTargetActive(nint hWnd)
    {
        var foreground = User32.GetForegroundWindow();
        if (foreground == 0)
            return false;
        // Also counts a child of the target, or a window whose root is the target, as active.
        if (foreground == hWnd || User32.IsChild(hWnd, foreground))
            return true;
        if (User32.GetAncestor(foreground, User32.GA_ROOT) == hWnd)
            return true;

        _ = User32.GetWindowThreadProcessId(hWnd, out var pidTarget);
        _ = User32.GetWindowThreadProcessId(foreground, out var pidFg);
        // Any window of the same process counts, which covers dialogs owned by the target.
        return pidTarget != 0 && pidTarget == pidFg;
    }
}
