/*
 * Supports creating blank markdown files in a chosen folder. SuggestFileName proposes a free
 * Untitled name. ResolvePath validates a typed name and maps it to a full path inside the folder.
 * CreateEmpty runs that validation, refuses an existing file and then writes a zero-length file.
 */
namespace Elvitia.Markdown.Services;

/// <summary>
/// Helpers for blank-workspace <b>Create New</b> flows (no Source template).
/// </summary>
public static class MarkdownNewFile
{
    /// <summary>Resolve a user-provided file name inside <paramref name="directory"/>.</summary>
    public static string ResolvePath(string directory, string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);

        var trimmed = fileName.Trim();
        // The set of invalid file-name characters depends on the platform. On Unix a backslash is
        // allowed here, so the separator check below rejects it explicitly.
        if (trimmed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException("File name contains invalid characters.", nameof(fileName));

        // Keep it inside the target folder.
        if (trimmed.Contains("..", StringComparison.Ordinal) || trimmed.IndexOfAny(new[] { '/', '\\' }) >= 0)
            throw new ArgumentException("File name must not include a path.", nameof(fileName));

        // Extension rule: "notes" becomes "notes.md", "readme.MD" is kept as typed, and
        // "notes.txt" throws.
        var ext = Path.GetExtension(trimmed);
        if (string.IsNullOrEmpty(ext))
            trimmed += ".md";
        else if (!ext.Equals(".md", StringComparison.OrdinalIgnoreCase)
                 && !ext.Equals(".markdown", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("File must be markdown (.md or .markdown).", nameof(fileName));

        // The folder is made absolute first, so a relative folder resolves against the current
        // working directory.
        var full = Path.GetFullPath(Path.Combine(Path.GetFullPath(directory), trimmed));
        return full;
    }

    /// <summary>Suggest <c>Untitled.md</c> or <c>Untitled-2.md</c> … for <paramref name="directory"/>.</summary>
    public static string SuggestFileName(string directory)
    {
        directory = Path.GetFullPath(directory);
        const string baseName = "Untitled.md";
        if (!File.Exists(Path.Combine(directory, baseName)))
            return baseName;

        // Tries Untitled-2.md through Untitled-999.md, then falls back to a UTC timestamp name.
        // Existence is checked only at call time, and CreateEmpty checks again.
        for (int i = 2; i < 1000; i++)
        {
            var name = $"Untitled-{i}.md";
            if (!File.Exists(Path.Combine(directory, name)))
                return name;
        }

        return $"Untitled-{DateTime.UtcNow:yyyyMMddHHmmss}.md";
    }

    /// <summary>Create an empty markdown file. Throws if the path already exists.</summary>
    public static string CreateEmpty(string directory, string fileName)
    {
        var path = ResolvePath(directory, fileName);
        if (File.Exists(path))
            throw new IOException($"A file named “{Path.GetFileName(path)}” already exists in that folder.");

        // The target folder is created if it is missing, so creation works for a folder that does
        // not exist yet.
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

        File.WriteAllText(path, string.Empty);
        return path;
    }
}
