namespace Zaltaria.Abstractions.Desktop;

using System;
using System.Collections.Generic;
using Zaltaria.Abstractions.Identity;

/// <summary>
/// Snapshot of the remote desktop's display geometry and the current list of
/// remote top-level application windows.
/// </summary>
public sealed record DisplayLayout(
    ulong LayoutGeneration,
    RectInt VirtualBounds,
    IReadOnlyList<DisplayInfo> Screens)
{
    /// <summary>
    /// Current remote top-level application windows as reported by the host.
    /// Empty by default.
    /// </summary>
    public IReadOnlyList<RemoteAppWindow> Windows { get; init; } = Array.Empty<RemoteAppWindow>();
}
