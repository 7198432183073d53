namespace Elvitia.Markdown.Services;

/// <summary>
/// One open document: a local file, a file on a FenbeTix branch, or an unsaved untitled note.
/// </summary>
public sealed class MarkdownTab
{
    public string Id { get; } = Guid.NewGuid().ToString("N");

    /// <summary>Full path of a local file; null for remote and untitled tabs.</summary>
    public string? FilePath { get; set; }

    public FenbeTixFileRef? Remote { get; set; }

    /// <summary>Blob sha of the remote file as last loaded or committed.</summary>
    public string? RemoteSha { get; set; }

    public bool IsRemote => Remote is not null;

    public string Content { get; set; } = string.Empty;

    public bool IsDirty { get; set; }

    /// <summary>Local files this tab showed before, for Back.</summary>
    internal Stack<string> BackStack { get; } = new();

    /// <summary>File name, with a trailing '*' while unsaved.</summary>
    public string Title
    {
        get
        {
            var name = FilePath is not null ? Path.GetFileName(FilePath)
                : Remote is not null ? Path.GetFileName(Remote.Path)
                : "Untitled";
            return IsDirty ? name + "*" : name;
        }
    }

    public string Tooltip =>
        FilePath
        ?? (Remote is not null ? $"{Remote.Owner}/{Remote.Slug} · {Remote.Branch} · {Remote.Path}" : "Not saved yet");

    /// <summary>An untitled, empty, unchanged tab that an opened file may take over.</summary>
    internal bool IsBlank => FilePath is null && Remote is null && !IsDirty && Content.Length == 0;
}
