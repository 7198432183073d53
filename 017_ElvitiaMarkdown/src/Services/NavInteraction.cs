namespace Elvitia.Markdown.Services;

/// <summary>Click rules of the side panel.</summary>
public static class NavInteraction
{
    /// <summary>
    /// A file opens on the first click (detail 1, or 0 for a scripted click); the later clicks of a
    /// double-click do not open it again.
    /// </summary>
    public static bool ShouldOpenFileOnClick(long clickDetail) => clickDetail <= 1;

    /// <summary>With the side panel collapsed a save pulses the logo instead of opening the panel.</summary>
    public static bool PulseLogoOnSave(bool navCollapsed) => navCollapsed;
}
