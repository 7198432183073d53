namespace Elvitia.Markdown.Services;

/// <summary>One row of the remote repository tree; folders load their children once.</summary>
public sealed class FenbeTixTreeNode
{
    public string Name { get; set; } = string.Empty;
    /// <summary>Path from the repository root, joined with '/'.</summary>
    public string Path { get; set; } = string.Empty;
    public bool IsDirectory { get; set; }
    public bool IsExpanded { get; set; }
    public bool IsLoaded { get; set; }
    public bool IsLoadingChildren { get; set; }
    public IReadOnlyList<FenbeTixTreeNode> Children { get; set; } = Array.Empty<FenbeTixTreeNode>();
}
