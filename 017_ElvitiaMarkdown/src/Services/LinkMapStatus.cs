namespace Elvitia.Markdown.Services;

/// <summary>
/// Declaration order is the display order of outbound links: valid, missing, broken, external.
/// </summary>
public enum LinkMapStatus
{
    Valid,
    Missing,
    Broken,
    External,
}
