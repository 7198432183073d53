// Stand-in for the Windows input settings of Zaltaria.Desktop.Windows (whether SendInput moves the
// real cursor). Holds the flag and reads the ZALTARIA_INJECT_SYSTEM_CURSOR override 014 names.
namespace Zaltaria.Desktop.Windows;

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
