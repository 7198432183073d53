namespace Elvitia.Markdown;

/// <summary>
/// The window calls the page makes on the app shell. The shell that shows the page sets what
/// closing and activating its main window mean.
/// </summary>
public static class App
{
    public static Action? CloseMainWindow { get; set; }
    public static Action? BringMainWindowToFront { get; set; }

    /// <summary>Closes the main window without asking about unsaved files again.</summary>
    public static void ForceCloseMainWindow() => CloseMainWindow?.Invoke();

    public static void ActivateMainWindow() => BringMainWindowToFront?.Invoke();
}
