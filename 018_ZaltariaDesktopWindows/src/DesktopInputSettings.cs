namespace Zaltaria.Desktop.Windows;

/// <summary>
/// Whether display input (<see cref="WindowsDisplayDesktop.InjectAsync"/>) moves the real cursor
/// through SendInput; off leaves the pointer to the viewer's overlay. The host sets it from
/// <c>Zaltaria:InjectSystemCursor</c>, then <c>ZALTARIA_INJECT_SYSTEM_CURSOR</c> overrides it.
/// </summary>
public static class DesktopInputSettings
{
    public static bool InjectSystemCursor { get; set; } = true;

    public static void ApplyEnvironmentOverride()
    {
        var value = Environment.GetEnvironmentVariable("ZALTARIA_INJECT_SYSTEM_CURSOR");
        if (value is "1" or "true") InjectSystemCursor = true;
        else if (value is "0" or "false") InjectSystemCursor = false;
    }
}
