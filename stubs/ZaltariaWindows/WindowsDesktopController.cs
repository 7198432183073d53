// Stand-in for the Windows desktop controller (window list, capture, SendInput) of
// Zaltaria.Desktop.Windows, which needs a Windows desktop. Answers as 002's
// UnsupportedDesktopController: lists empty, actions throw platform_unsupported.
using Zaltaria.Abstractions.Desktop;
using Zaltaria.Abstractions.Identity;

namespace Zaltaria.Desktop.Windows;

public sealed class WindowsDesktopController : IDesktopController
{
    private readonly UnsupportedDesktopController _inner =
        new("windows", "Windows desktop automation is not part of this build (stand-in).");

    public Task<IReadOnlyList<OsWindowSnapshot>> ListWindowsAsync(CancellationToken ct = default) => _inner.ListWindowsAsync(ct);
    public Task<OsWindowSnapshot> GetWindowAsync(OsWindowHandle handle, CancellationToken ct = default) => _inner.GetWindowAsync(handle, ct)!;
    public Task FocusAsync(OsWindowHandle handle, CancellationToken ct = default) => _inner.FocusAsync(handle, ct);
    public Task<ScreenshotResult> CaptureWindowAsync(OsWindowHandle handle, CaptureOptions options, CancellationToken ct = default) => _inner.CaptureWindowAsync(handle, options, ct);
    public Task<ScreenshotResult> CaptureRegionAsync(OsWindowHandle handle, RectInt regionWindowRelative, CaptureOptions options, CancellationToken ct = default) => _inner.CaptureRegionAsync(handle, regionWindowRelative, options, ct);
    public Task MouseMoveAsync(OsWindowHandle handle, PointInt clientPoint, CancellationToken ct = default) => _inner.MouseMoveAsync(handle, clientPoint, ct);
    public Task MouseButtonAsync(OsWindowHandle handle, PointInt clientPoint, MouseButton button, ButtonPhase phase, int clickCount, CancellationToken ct = default) => _inner.MouseButtonAsync(handle, clientPoint, button, phase, clickCount, ct);
    public Task MouseWheelAsync(OsWindowHandle handle, PointInt clientPoint, int dx, int dy, CancellationToken ct = default) => _inner.MouseWheelAsync(handle, clientPoint, dx, dy, ct);
    public Task MouseDragAsync(OsWindowHandle handle, PointInt fromClient, PointInt toClient, MouseButton button, int steps, CancellationToken ct = default) => _inner.MouseDragAsync(handle, fromClient, toClient, button, steps, ct);
    public Task KeyEventAsync(OsWindowHandle handle, KeySpec key, KeyPhase phase, CancellationToken ct = default) => _inner.KeyEventAsync(handle, key, phase, ct);
    public Task TypeTextAsync(OsWindowHandle handle, string text, TypeTextOptions options, CancellationToken ct = default) => _inner.TypeTextAsync(handle, text, options, ct);
    public Task SetBoundsAsync(OsWindowHandle handle, RectInt boundsScreen, CancellationToken ct = default) => _inner.SetBoundsAsync(handle, boundsScreen, ct);
    public Task<DesktopPermissionHealth> GetPermissionHealthAsync(CancellationToken ct = default) => _inner.GetPermissionHealthAsync(ct);
    public DesktopCapabilities GetCapabilities() => _inner.GetCapabilities();
}
