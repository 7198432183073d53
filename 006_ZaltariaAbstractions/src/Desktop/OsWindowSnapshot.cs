using Zaltaria.Abstractions.Identity;

namespace Zaltaria.Abstractions.Desktop;

/// <summary>Windows-desktop-specific live snapshot of a native OS window, as enumerated by
/// <see cref="IDesktopContextProvider.GetOsWindowSnapshotAsync"/>. Carries the identity primitives
/// (<see cref="OsWindowHandle"/>, <see cref="ProcessIdentity"/>, <see cref="RectInt"/>) but is otherwise
/// independent of the platform-neutral <see cref="WindowInfo"/> used elsewhere in the contract surface.</summary>
/// <param name="Handle">Platform-native stable window handle (Windows HWND pointer).</param>
/// <param name="Title">Current title text, empty when the window has none.</param>
/// <param name="BoundsScreen">Full bounds in virtual-screen coordinates.</param>
/// <param name="ClientBoundsScreen">Client-area bounds in virtual-screen coordinates, best effort.</param>
/// <param name="IsFocused">Whether this window is the current foreground window at enumeration time (may be
/// stale the instant the call returns).</param>
/// <param name="Process">Owning process identity, when discoverable.</param>
public sealed record OsWindowSnapshot(
    OsWindowHandle Handle,
    string Title,
    RectInt BoundsScreen,
    RectInt ClientBoundsScreen,
    bool IsFocused,
    ProcessIdentity? Process);
