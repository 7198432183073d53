namespace Zaltaria.Abstractions.Desktop;

using Zaltaria.Abstractions.Identity;

/// <summary>
/// A remote top-level application window as reported by the host.
/// </summary>
public sealed record RemoteAppWindow(
    string WindowId,
    string Title,
    string AppName,
    string Exe,
    RectInt Bounds,
    bool Focused);
