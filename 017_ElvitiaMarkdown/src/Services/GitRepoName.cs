/*
 * Finds the git repository that holds a path and names it after the folder containing a .git
 * folder or file. The search starts at the path itself, or at its parent folder for a file, and
 * walks up the ancestors until it reaches the top.
 */
using System.IO;

namespace Elvitia.Markdown.Services;

/// <summary>Resolves the name of the git repository containing a path, or null when not in one.</summary>
public static class GitRepoName
{
    public static string? TryResolve(string? fullPath)
    {
        if (string.IsNullOrWhiteSpace(fullPath))
            return null;
        string dir;
        try
        {
            fullPath = Path.GetFullPath(fullPath);
            // Returns null for paths that cannot be resolved.
            dir = Directory.Exists(fullPath) ? fullPath : Path.GetDirectoryName(fullPath) ?? string.Empty;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }

        while (!string.IsNullOrEmpty(dir))
        {
            var gitPath = Path.Combine(dir, ".git");
            // A .git file counts as well as a .git folder.
            if (Directory.Exists(gitPath) || File.Exists(gitPath))
            {
                var name = Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                return string.IsNullOrEmpty(name) ? null : name;
            }
            var parent = Path.GetDirectoryName(dir);
            // The loop stops at the top of the path, where GetDirectoryName returns null or the
            // same string. The nearest .git wins.
            if (string.Equals(parent, dir, StringComparison.OrdinalIgnoreCase))
                break;
            dir = parent ?? string.Empty;
        }
        return null;
    }
}
