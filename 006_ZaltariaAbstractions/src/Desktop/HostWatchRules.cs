/*
 * Decides whether watching a host counts as remote control: watching stays passive only when every
 * listed screen is "preview" or "files".
 */
namespace Zaltaria.Abstractions.Desktop;

public static class HostWatchRules
{
    public static bool IsPassiveScreen(string? screenId)
    {
        if (string.IsNullOrEmpty(screenId)) return false;
        return string.Equals(screenId, "preview", StringComparison.Ordinal)
               || string.Equals(screenId, "files", StringComparison.Ordinal);
    }

    public static bool RemoteControl(bool watching, IReadOnlyList<string>? screenIds)
    {
        if (!watching) return false;
        // A missing or empty screen list counts as control, not as passive.
        if (screenIds == null || screenIds.Count == 0)
            return true;
        foreach (var id in screenIds)
            if (!IsPassiveScreen(id)) return true;
        return false;
    }
}
