namespace Elvitia.Markdown.Services;

/// <summary>Light or dark look of the editor.</summary>
public sealed class ThemeService
{
    public bool IsDark { get; private set; }

    /// <summary>Value of the page's data-theme attribute.</summary>
    public string CssTheme => IsDark ? "dark" : "light";

    public event Action? Changed;

    public void Toggle()
    {
        IsDark = !IsDark;
        Changed?.Invoke();
    }
}
