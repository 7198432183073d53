using System.Runtime.Versioning;
using Zaltaria.Desktop.Windows.Native;

namespace Zaltaria.Desktop.Windows;

[SupportedOSPlatform("windows")]
public static class WindowsDpi
{
    /// <summary>
    /// Per-monitor v2 DPI awareness, so monitor, window and cursor coordinates are physical pixels
    /// and match what capture sees. Has no effect once the awareness is set (manifest or an earlier
    /// call).
    /// </summary>
    public static void EnablePerMonitorV2() =>
        _ = User32.SetProcessDpiAwarenessContext(User32.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
}
