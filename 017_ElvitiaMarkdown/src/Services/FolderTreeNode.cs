namespace Elvitia.Markdown.Services;

/// <summary>One row of the local folder tree: a folder (lazily listed) or a Markdown file.</summary>
public sealed class FolderTreeNode
{
    public string FullPath { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsDirectory { get; set; }
    public bool IsFavoriteRoot { get; set; }
    public string RepoName { get; set; } = string.Empty;
    public bool IsExpanded { get; set; }
    /// <summary>Null until the folder is first listed.</summary>
    public IReadOnlyList<FolderTreeNode>? Children { get; set; }
}
