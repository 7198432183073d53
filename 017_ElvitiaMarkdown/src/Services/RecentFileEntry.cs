namespace Elvitia.Markdown.Services;

/// <summary>One recently opened file.</summary>
public sealed record RecentFileEntry(string FullPath, DateTime OpenedUtc)
{
    public string FileName => Path.GetFileName(FullPath);

    /// <summary>The folder holding the file.</summary>
    public string LocationLabel => Path.GetDirectoryName(FullPath) ?? string.Empty;

    public string RepoName => RecentFilesStore.TryResolveRepoName(FullPath) ?? string.Empty;
}
