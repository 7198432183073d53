// Stand-in for the Windows per-monitor DPI awareness call (SetProcessDpiAwarenessContext) of
// Zaltaria.Desktop.Windows; there is no Windows desktop here, so it does nothing.
namespace Zaltaria.Desktop.Windows;

public static class WindowsDpi
{
    public static void EnablePerMonitorV2()
    {
    }
}
