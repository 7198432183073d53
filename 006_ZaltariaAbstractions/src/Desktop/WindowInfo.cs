using Zaltaria.Abstractions.Identity;

namespace Zaltaria.Abstractions.Desktop;

/// <summary>Minimal per-window summary used by cross-platform window enumeration.</summary>
/// <param name="Id">Opaque per-platform window identifier. On Windows this carries the HWND value in
/// <see cref="WindowId.NativeHandle"/> plus, when resolvable, the owning <see cref="ProcessIdentity"/>.</param>
/// <param name="Title">Current title text, empty when the window has none.</param>
/// <param name="BoundsScreen">Full bounds in virtual-screen coordinates.</param>
/// <param name="ClientBoundsScreen">Client-area bounds in virtual-screen coordinates, best effort.</param>
/// <param name="IsFocused">Whether this window is the current foreground window at enumeration time.</param>
/// <param name="Process">Owning process identity, when discoverable.</param>
public sealed record WindowInfo(
    WindowId Id,
    string Title,
    RectInt BoundsScreen,
    RectInt ClientBoundsScreen,
    bool IsFocused,
    ProcessIdentity? Process);
