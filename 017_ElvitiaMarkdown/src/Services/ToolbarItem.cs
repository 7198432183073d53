namespace Elvitia.Markdown.Services;

/// <summary>One entry of a toolbar drop-down; a separator has no command.</summary>
public sealed record ToolbarItem(string Id, string Label, bool IsSeparator = false)
{
    public static ToolbarItem Separator { get; } = new(string.Empty, string.Empty, true);
}
