/*
 * Classifies a link destination as anchor, local file, external or unresolved, and turns local
 * targets into absolute paths. Resolve works in stages: a blank href is unresolved and a leading #
 * is an anchor. Otherwise it splits off the fragment, percent-decodes the rest and treats absolute
 * non-file URIs as external. Everything else becomes a file URI, a rooted path, or a path relative
 * to the current file's folder. Callers use PathsEqual and the optional extension probing to
 * compare a resolved link with a file on disk.
 */
namespace Elvitia.Markdown.Services;

/// <summary>
/// Classifies a markdown link destination and resolves relative paths against the
/// current file's directory.
/// </summary>
public static class MarkdownLinkResolver
{
    public enum Kind
    {
        Anchor,
        LocalFile,
        External,
        Unresolved,
    }

    /// <summary>
    /// Path is set only for LocalFile and ExternalUri only for External. Anchor is set for Anchor,
    /// and for LocalFile when the href had a fragment.
    /// </summary>
    public readonly record struct Result(
        Kind Kind,
        string? Path,
        string? Anchor,
        string? ExternalUri);

    /// <summary>
    /// Resolve a raw <c>href</c> attribute value.
    /// For local files, prefers an existing <c>.md</c> sibling when the extensionless path exists.
    /// </summary>
    public static Result Resolve(string? href, string? currentFilePath, bool preferExistingMarkdown = false)
    {
        if (string.IsNullOrWhiteSpace(href))
            return new Result(Kind.Unresolved, null, null, null);

        href = href.Trim();

        if (href.StartsWith('#'))
        {
            var frag = href.Length > 1 ? href[1..] : string.Empty;
            return new Result(Kind.Anchor, null, DecodeFragment(frag), null);
        }

        // Split fragment once on the raw attribute.
        string main;
        string? anchor = null;
        // The fragment is split off before percent-decoding, so an encoded %23 in a file name
        // stays part of the path instead of starting a fragment.
        var hashIdx = href.IndexOf('#');
        if (hashIdx >= 0)
        {
            main = href[..hashIdx];
            anchor = hashIdx + 1 < href.Length ? DecodeFragment(href[(hashIdx + 1)..]) : string.Empty;
        }
        else
        {
            main = href;
        }

        if (string.IsNullOrWhiteSpace(main))
            return new Result(Kind.Anchor, null, anchor, null);

        main = DecodePathComponent(main);

        if (Uri.TryCreate(main, UriKind.Absolute, out var absUri) &&
            !string.Equals(absUri.Scheme, Uri.UriSchemeFile, StringComparison.OrdinalIgnoreCase) &&
            !IsWindowsDriveUri(absUri))
        {
            return new Result(Kind.External, null, null, href);
        }

        string local;
        try
        {
            if (main.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                if (!Uri.TryCreate(main, UriKind.Absolute, out var fileUri) || !fileUri.IsFile)
                    return new Result(Kind.Unresolved, null, null, null);
                local = Path.GetFullPath(fileUri.LocalPath);
            }
            else if (Path.IsPathRooted(main))
            {
                local = Path.GetFullPath(main);
            }
            else
            {
                var baseDir = TryGetBaseDirectory(currentFilePath);
                if (baseDir is null)
                    return new Result(Kind.Unresolved, null, null, null);
                // Forward slashes are mapped to the platform separator before combining, and
                // GetFullPath collapses "..". For example, "../c.md" from /notes/a/b.md becomes
                // /notes/c.md.
                local = Path.GetFullPath(Path.Combine(baseDir, main.Replace('/', Path.DirectorySeparatorChar)));
            }
        }
        catch
        {
            // Malformed paths, such as ones with characters GetFullPath rejects, become Unresolved
            // instead of throwing.
            return new Result(Kind.Unresolved, null, null, null);
        }

        if (preferExistingMarkdown)
            local = PreferExistingMarkdownPath(local);

        return new Result(Kind.LocalFile, local, anchor, null);
    }

    /// <summary>True when <paramref name="a"/> and <paramref name="b"/> refer to the same file case-insensitively.</summary>
    public static bool PathsEqual(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            return false;
        try
        {
            // Trailing separators are trimmed so "dir/" equals "dir". The comparison ignores case
            // on every platform.
            a = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            b = Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    private static string DecodePathComponent(string main)
    {
        try
        {
            // Decoding happens only when a % is present. If decoding throws, the text is kept as
            // written.
            if (main.Contains('%', StringComparison.Ordinal))
                return Uri.UnescapeDataString(main);
        }
        catch { }
        return main;
    }

    /// <summary>
    /// Order of checks: a path that exists wins, then an added extension ("setup" becomes
    /// "setup.md"), then a replaced extension ("setup.html" becomes "setup.md"). The upper-case
    /// variants in the first list matter only on case-sensitive filesystems. If nothing matches,
    /// the input path is returned.
    /// </summary>
    private static string PreferExistingMarkdownPath(string path)
    {
        try
        {
            if (File.Exists(path) || Directory.Exists(path))
                return path;

            foreach (var ext in new[] { ".md", ".markdown", ".MD", ".Markdown" })
            {
                var withExt = path + ext;
                if (File.Exists(withExt))
                    return Path.GetFullPath(withExt);
            }

            var dir = Path.GetDirectoryName(path);
            var stem = Path.GetFileNameWithoutExtension(path);
            if (!string.IsNullOrEmpty(dir) && !string.IsNullOrEmpty(stem))
            {
                foreach (var ext in new[] { ".md", ".markdown" })
                {
                    var candidate = Path.Combine(dir, stem + ext);
                    if (File.Exists(candidate))
                        return Path.GetFullPath(candidate);
                }
            }
        }
        catch { }

        return path;
    }

    /// <summary>
    /// Returns null for a blank path, a path GetFullPath rejects, or a path with no parent folder,
    /// such as a root. Resolve then reports relative hrefs as Unresolved.
    /// </summary>
    private static string? TryGetBaseDirectory(string? currentFilePath)
    {
        if (string.IsNullOrWhiteSpace(currentFilePath)) return null;
        try
        {
            var full = Path.GetFullPath(currentFilePath);
            var dir = Path.GetDirectoryName(full);
            return string.IsNullOrWhiteSpace(dir) ? null : dir;
        }
        catch
        {
            return null;
        }
    }

    private static string? DecodeFragment(string frag)
    {
        try { return Uri.UnescapeDataString(frag); }
        catch { return frag; }
    }

    /// <summary>
    /// A single-letter scheme is treated as a drive letter, so "C:/notes/a.md" stays a local path
    /// instead of being classified as external.
    /// </summary>
    private static bool IsWindowsDriveUri(Uri uri)
        => uri.Scheme.Length == 1 && char.IsLetter(uri.Scheme[0]);
}
