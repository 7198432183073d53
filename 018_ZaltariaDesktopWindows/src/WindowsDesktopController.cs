using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.Versioning;
using Zaltaria.Abstractions.Desktop;
using Zaltaria.Abstractions.Errors;
using Zaltaria.Abstractions.Identity;
using Zaltaria.Desktop.Windows.Native;

namespace Zaltaria.Desktop.Windows;

/// <summary>
/// Window-level control of the Windows desktop: the dock's top-level windows (EnumWindows through
/// <see cref="WindowsAppWindowRules"/>), window screenshots, SendInput at client points, focus and
/// bounds. Window handles are <c>windows:0x&lt;HWND hex&gt;</c>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsDesktopController : IDesktopController
{
    private const string Platform = "windows";

    public Task<IReadOnlyList<OsWindowSnapshot>> ListWindowsAsync(CancellationToken ct = default)
    {
        var handles = new List<nint>();
        User32.EnumWindows((hWnd, _) => { handles.Add(hWnd); return true; }, 0);
        var foreground = User32.GetForegroundWindow();
        var list = new List<OsWindowSnapshot>();
        foreach (var hWnd in handles)
        {
            if (!User32.IsWindowVisible(hWnd)) continue;
            var snap = Snapshot(hWnd, foreground);
            var bounds = snap.BoundsScreen;
            _ = Dwmapi.DwmGetWindowAttribute(hWnd, Dwmapi.DWMWA_CLOAKED, out var cloaked, sizeof(int));
            if (WindowsAppWindowRules.ShouldListInAppDock(
                    snap.Process?.ExecutablePath ?? "", snap.Process?.WindowClass ?? "", snap.Title, bounds.Width, bounds.Height,
                    owned: User32.GetWindow(hWnd, User32.GW_OWNER) != 0,
                    toolWindow: (User32.GetWindowLongW(hWnd, User32.GWL_EXSTYLE) & User32.WS_EX_TOOLWINDOW) != 0,
                    cloaked: cloaked != 0,
                    minimized: User32.IsIconic(hWnd)))
                list.Add(snap);
        }
        return Task.FromResult<IReadOnlyList<OsWindowSnapshot>>(list);
    }

    public Task<OsWindowSnapshot> GetWindowAsync(OsWindowHandle handle, CancellationToken ct = default) =>
        Task.FromResult(Snapshot(Hwnd(handle), User32.GetForegroundWindow()));

    public Task FocusAsync(OsWindowHandle handle, CancellationToken ct = default)
    {
        Activate(Hwnd(handle));
        return Task.CompletedTask;
    }

    public Task<ScreenshotResult> CaptureWindowAsync(OsWindowHandle handle, CaptureOptions options, CancellationToken ct = default) =>
        Task.FromResult(Capture(Hwnd(handle), null, options));

    public Task<ScreenshotResult> CaptureRegionAsync(OsWindowHandle handle, RectInt regionWindowRelative, CaptureOptions options, CancellationToken ct = default) =>
        Task.FromResult(Capture(Hwnd(handle), regionWindowRelative, options));

    public Task MouseMoveAsync(OsWindowHandle handle, PointInt clientPoint, CancellationToken ct = default)
    {
        var hWnd = Hwnd(handle);
        Activate(hWnd);
        MoveToClient(hWnd, clientPoint);
        return Task.CompletedTask;
    }

    public Task MouseButtonAsync(OsWindowHandle handle, PointInt clientPoint, MouseButton button, ButtonPhase phase, int clickCount, CancellationToken ct = default)
    {
        var hWnd = Hwnd(handle);
        Activate(hWnd);
        MoveToClient(hWnd, clientPoint);
        if (phase == ButtonPhase.Click)
        {
            for (var i = 0; i < Math.Max(1, clickCount); i++)
            {
                Win32Input.Button(button, down: true);
                Win32Input.Button(button, down: false);
            }
        }
        else
        {
            Win32Input.Button(button, phase == ButtonPhase.Down);
        }
        return Task.CompletedTask;
    }

    public Task MouseWheelAsync(OsWindowHandle handle, PointInt clientPoint, int dx, int dy, CancellationToken ct = default)
    {
        var hWnd = Hwnd(handle);
        Activate(hWnd);
        MoveToClient(hWnd, clientPoint);
        Win32Input.Wheel(dx, dy);
        return Task.CompletedTask;
    }

    public async Task MouseDragAsync(OsWindowHandle handle, PointInt fromClient, PointInt toClient, MouseButton button, int steps, CancellationToken ct = default)
    {
        var hWnd = Hwnd(handle);
        Activate(hWnd);
        MoveToClient(hWnd, fromClient);
        Win32Input.Button(button, down: true);
        try
        {
            // Intermediate moves along the straight line, so apps that track the drag see motion.
            var n = Math.Max(1, steps);
            for (var i = 1; i <= n; i++)
            {
                await Task.Delay(10, ct).ConfigureAwait(false);
                MoveToClient(hWnd, new PointInt(
                    fromClient.X + (toClient.X - fromClient.X) * i / n,
                    fromClient.Y + (toClient.Y - fromClient.Y) * i / n));
            }
        }
        finally
        {
            Win32Input.Button(button, down: false);
        }
    }

    public Task KeyEventAsync(OsWindowHandle handle, KeySpec key, KeyPhase phase, CancellationToken ct = default)
    {
        Activate(Hwnd(handle));
        Win32Input.Key(key, phase);
        return Task.CompletedTask;
    }

    public async Task TypeTextAsync(OsWindowHandle handle, string text, TypeTextOptions options, CancellationToken ct = default)
    {
        Activate(Hwnd(handle));
        if (options.DelayMsPerChar <= 0)
        {
            Win32Input.Text(text);
            return;
        }
        foreach (var c in text)
        {
            Win32Input.Text(c.ToString());
            await Task.Delay(options.DelayMsPerChar, ct).ConfigureAwait(false);
        }
    }

    public Task SetBoundsAsync(OsWindowHandle handle, RectInt boundsScreen, CancellationToken ct = default)
    {
        var hWnd = Hwnd(handle);
        // A minimized window keeps its restored bounds apart, so it is restored before the move.
        if (User32.IsIconic(hWnd)) _ = User32.ShowWindow(hWnd, User32.SW_RESTORE);
        if (!User32.SetWindowPos(hWnd, 0, boundsScreen.X, boundsScreen.Y, boundsScreen.Width, boundsScreen.Height,
                User32.SWP_NOZORDER | User32.SWP_NOACTIVATE))
            throw new InvalidOperationException($"{ZaltariaErrorCode.PermissionDenied}: The window refused the move.");
        return Task.CompletedTask;
    }

    /// <summary>Windows asks no permission for capture or input; windows of elevated apps refuse the
    /// input of a process that is not elevated.</summary>
    public Task<DesktopPermissionHealth> GetPermissionHealthAsync(CancellationToken ct = default) =>
        Task.FromResult(new DesktopPermissionHealth(true, true,
            WindowsIntegrity.CurrentIsLimited() ? "Not elevated: windows of elevated apps refuse input." : null));

    public DesktopCapabilities GetCapabilities() => new(Platform, InputInjection: true, WindowScreenshot: true, WaylandLimited: false);

    /// <summary>The HWND of a handle; a Terminal tab suffix (<c>~tab</c>) is ignored.</summary>
    private static nint Hwnd(OsWindowHandle handle)
    {
        var hex = WindowsAppWindowRules.HwndToken(handle.NativeId);
        if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) hex = hex[2..];
        if (handle.Platform != Platform
            || !long.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value)
            || !User32.IsWindow((nint)value))
            throw new InvalidOperationException($"{ZaltariaErrorCode.WindowNotFound}: No window {handle}.");
        return (nint)value;
    }

    private static OsWindowSnapshot Snapshot(nint hWnd, nint foreground)
    {
        var title = new char[512];
        var cls = new char[256];
        var titleLength = User32.GetWindowTextW(hWnd, title, title.Length);
        var clsLength = User32.GetClassNameW(hWnd, cls, cls.Length);
        _ = User32.GetWindowRect(hWnd, out var r);
        _ = User32.GetClientRect(hWnd, out var c);
        var origin = new User32.POINT();
        _ = User32.ClientToScreen(hWnd, ref origin);
        _ = User32.GetWindowThreadProcessId(hWnd, out var pid);
        var path = ProcessPath(pid);
        return new OsWindowSnapshot(
            new OsWindowHandle(Platform, "0x" + ((long)hWnd).ToString("X", CultureInfo.InvariantCulture)),
            new string(title, 0, titleLength),
            new RectInt(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top),
            new RectInt(origin.X, origin.Y, c.Right - c.Left, c.Bottom - c.Top),
            hWnd == foreground,
            new ProcessIdentity((int)pid, path, path is null ? null : Path.GetFileName(path), null, null, null, new string(cls, 0, clsLength)));
    }

    private static string? ProcessPath(uint pid)
    {
        var process = Kernel32.OpenProcess(Kernel32.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == 0) return null;
        try
        {
            var buffer = new char[1024];
            var size = buffer.Length;
            return Kernel32.QueryFullProcessImageNameW(process, 0, buffer, ref size) ? new string(buffer, 0, size) : null;
        }
        finally
        {
            _ = Kernel32.CloseHandle(process);
        }
    }

    private static void Activate(nint hWnd)
    {
        if (!Win32WindowActivation.TryActivateIfInputAllowed(hWnd))
            throw new InvalidOperationException($"{ZaltariaErrorCode.FocusFailed}: The window could not be brought to the front.");
    }

    private static void MoveToClient(nint hWnd, PointInt clientPoint)
    {
        var pt = new User32.POINT { X = clientPoint.X, Y = clientPoint.Y };
        _ = User32.ClientToScreen(hWnd, ref pt);
        Win32Input.MoveTo(pt.X, pt.Y);
    }

    /// <summary>
    /// The window (or a window-relative region of it) drawn by PrintWindow, which also renders a
    /// covered window, or blitted from the screen with <see cref="CaptureOptions.ScreenBlit"/>;
    /// then fitted to MaxEdgePx and encoded as PNG or JPEG.
    /// </summary>
    private static ScreenshotResult Capture(nint hWnd, RectInt? region, CaptureOptions options)
    {
        _ = User32.GetWindowRect(hWnd, out var r);
        var window = new RectInt(r.Left, r.Top, Math.Max(1, r.Right - r.Left), Math.Max(1, r.Bottom - r.Top));
        using var whole = new Bitmap(window.Width, window.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(whole))
        {
            if (options.ScreenBlit)
            {
                g.CopyFromScreen(window.X, window.Y, 0, 0, new Size(window.Width, window.Height), CopyPixelOperation.SourceCopy);
            }
            else
            {
                var hdc = g.GetHdc();
                try { _ = User32.PrintWindow(hWnd, hdc, User32.PW_RENDERFULLCONTENT); }
                finally { g.ReleaseHdc(hdc); }
            }
        }

        var crop = region is { } rel
            ? Rectangle.Intersect(new Rectangle(rel.X, rel.Y, rel.Width, rel.Height), new Rectangle(0, 0, window.Width, window.Height))
            : new Rectangle(0, 0, window.Width, window.Height);
        if (crop.Width <= 0 || crop.Height <= 0)
            throw new InvalidOperationException($"{ZaltariaErrorCode.ValidationError}: The region lies outside the window.");
        using var part = crop.Size == whole.Size ? null : whole.Clone(crop, PixelFormat.Format32bppArgb);
        var source = part ?? whole;
        var (w, h) = DesktopClickMapper.FitMaxEdge(source.Width, source.Height, options.MaxEdgePx);
        using var scaled = w == source.Width && h == source.Height ? null : JpegBoundedEncoder.Scale(source, w, h);
        var image = scaled ?? source;

        var jpeg = options.Format.Equals("jpeg", StringComparison.OrdinalIgnoreCase) || options.Format.Equals("jpg", StringComparison.OrdinalIgnoreCase);
        byte[] bytes;
        if (jpeg)
        {
            bytes = JpegBoundedEncoder.EncodeQuality(image);
        }
        else
        {
            using var png = new MemoryStream();
            image.Save(png, ImageFormat.Png);
            bytes = png.ToArray();
        }
        return new ScreenshotResult(jpeg ? "image/jpeg" : "image/png", Convert.ToBase64String(bytes), w, h,
            new RectInt(window.X + crop.X, window.Y + crop.Y, crop.Width, crop.Height), crop.Width, crop.Height);
    }
}
