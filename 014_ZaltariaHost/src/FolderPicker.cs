namespace Zaltaria.Host;

/// <summary>
/// Folder choice for a new file area. The native folder dialog is a Windows shell dialog; without it
/// the pick counts as cancelled (null) and the operator types the path instead.
/// </summary>
public static class FolderPicker
{
    public static Task<string?> PickAsync(string? start) => Task.FromResult<string?>(null);

    /// <summary>The folder's own name, used as the area's display name.</summary>
    public static string SuggestedName(string path)
    {
        var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var name = Path.GetFileName(trimmed);
        return string.IsNullOrEmpty(name) ? trimmed : name;
    }
}
