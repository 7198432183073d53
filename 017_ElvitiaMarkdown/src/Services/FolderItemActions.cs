namespace Elvitia.Markdown.Services;

/// <summary>Disk actions of the folder tree's context menu.</summary>
public static class FolderItemActions
{
    /// <summary>Copies a file beside itself as "name copy.md", "name copy 2.md", …; returns the copy's path.</summary>
    public static string DuplicateFile(string path)
    {
        var full = Path.GetFullPath(path);
        if (!File.Exists(full))
            throw new FileNotFoundException("The file no longer exists.", full);
        var dir = Path.GetDirectoryName(full) ?? string.Empty;
        var stem = Path.GetFileNameWithoutExtension(full);
        var ext = Path.GetExtension(full);
        var target = Path.Combine(dir, $"{stem} copy{ext}");
        for (var i = 2; File.Exists(target); i++)
            target = Path.Combine(dir, $"{stem} copy {i}{ext}");
        File.Copy(full, target);
        return target;
    }

    /// <summary>Renames a file or folder in place; returns the new full path.</summary>
    public static string Rename(string path, bool isDirectory, string newName)
    {
        var full = Path.GetFullPath(path);
        var name = newName?.Trim() ?? string.Empty;
        if (name.Length == 0)
            throw new ArgumentException("Enter a name.");
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name is "." or "..")
            throw new ArgumentException("The name contains invalid characters.");

        // A file keeps its extension when the new name has none.
        if (!isDirectory && string.IsNullOrEmpty(Path.GetExtension(name)))
            name += Path.GetExtension(full);

        var parent = Path.GetDirectoryName(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                     ?? throw new InvalidOperationException("A root folder cannot be renamed.");
        var target = Path.Combine(parent, name);
        if (string.Equals(target, full, StringComparison.Ordinal))
            return full;
        if (File.Exists(target) || Directory.Exists(target))
        {
            // A change of case only is allowed where the file system ignores case.
            if (!string.Equals(target, full, StringComparison.OrdinalIgnoreCase))
                throw new IOException($"“{name}” already exists in that folder.");
        }

        if (isDirectory)
            Directory.Move(full, target);
        else
            File.Move(full, target);
        return target;
    }

    public static void Delete(string path, bool isDirectory)
    {
        if (isDirectory)
            Directory.Delete(path, recursive: true);
        else
            File.Delete(path);
    }

    /// <summary>A folder copies its own path; a file copies the folder holding it.</summary>
    public static string FolderPathToCopy(string path, bool isDirectory) =>
        isDirectory ? path : Path.GetDirectoryName(path) ?? path;

    /// <summary>The program and arguments that show the item in the system's file manager.</summary>
    public static (string FileName, string Arguments) ExplorerLaunch(string path, bool isDirectory)
    {
        if (OperatingSystem.IsWindows())
            return ("explorer.exe", isDirectory ? $"\"{path}\"" : $"/select,\"{path}\"");
        var folder = FolderPathToCopy(path, isDirectory);
        return (OperatingSystem.IsMacOS() ? "open" : "xdg-open", $"\"{folder}\"");
    }

    /// <summary>
    /// Where <paramref name="path"/> ends up after <paramref name="oldPath"/> moved to
    /// <paramref name="newPath"/>: unaffected paths map to themselves, affected ones to their new
    /// location, or to null when the item was deleted (<paramref name="newPath"/> null).
    /// </summary>
    public static string? MapTabPath(string path, string oldPath, string? newPath, bool isDirectory)
    {
        if (MarkdownLinkResolver.PathsEqual(path, oldPath))
            return newPath;
        if (!isDirectory)
            return path;

        var root = Path.GetFullPath(oldPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var full = Path.GetFullPath(path);
        var prefix = root + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return path;
        return newPath is null ? null : Path.Combine(newPath, full[prefix.Length..]);
    }
}
