/*
 * Window-level desktop automation contract: list and inspect windows by handle, focus them,
 * capture window or region screenshots, inject mouse, key and text input, and move or resize them.
 * Every member except the capabilities query is asynchronous and accepts an optional cancellation
 * token.
 */
using Zaltaria.Abstractions.Identity;

namespace Zaltaria.Abstractions.Desktop;

public interface IDesktopController
{
    Task<IReadOnlyList<OsWindowSnapshot>> ListWindowsAsync(CancellationToken ct = default);

    Task<OsWindowSnapshot> GetWindowAsync(OsWindowHandle handle, CancellationToken ct = default);

    Task FocusAsync(OsWindowHandle handle, CancellationToken ct = default);

    Task<ScreenshotResult> CaptureWindowAsync(OsWindowHandle handle, CaptureOptions options, CancellationToken ct = default);

    /// <summary>
    /// The region is measured relative to the window, not the screen.
    /// </summary>
    Task<ScreenshotResult> CaptureRegionAsync(OsWindowHandle handle, RectInt regionWindowRelative, CaptureOptions options,
        CancellationToken ct = default);

    /// <summary>
    /// Pointer positions for mouse input are client-area coordinates of the target window, whereas
    /// SetBoundsAsync takes screen coordinates.
    /// </summary>
    Task MouseMoveAsync(OsWindowHandle handle, PointInt clientPoint, CancellationToken ct = default);

    Task MouseButtonAsync(OsWindowHandle handle, PointInt clientPoint, MouseButton button, ButtonPhase phase, int clickCount,
        CancellationToken ct = default);

    Task MouseWheelAsync(OsWindowHandle handle, PointInt clientPoint, int dx, int dy, CancellationToken ct = default);

    Task MouseDragAsync(OsWindowHandle handle, PointInt fromClient, PointInt toClient, MouseButton button, int steps,
        CancellationToken ct = default);

    Task KeyEventAsync(OsWindowHandle handle, KeySpec key, KeyPhase phase, CancellationToken ct = default);

    Task TypeTextAsync(OsWindowHandle handle, string text, TypeTextOptions options, CancellationToken ct = default);

    Task SetBoundsAsync(OsWindowHandle handle, RectInt boundsScreen, CancellationToken ct = default);

    Task<DesktopPermissionHealth> GetPermissionHealthAsync(CancellationToken ct = default);

    DesktopCapabilities GetCapabilities();
}
