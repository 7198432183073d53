namespace Elvitia.Markdown.Services;

/// <summary>
/// The display order set by LinkMapStatus applies to the outbound side.
/// </summary>
public enum LinkMapDirection
{
    Inbound,
    Outbound,
}
