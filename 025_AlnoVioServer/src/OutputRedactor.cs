namespace AlnoVio.Server;

/// <summary>
/// Scrubs registered filesystem locations out of text before it is written to a log.
/// </summary>
/// <remarks>
/// Each location is registered in every spelling it can take: as given when rooted, as the full
/// path, with its symbolic links resolved, and on Windows with forward slashes too. A match is
/// replaced only where it is a whole path, never where it is part of a longer name.
/// </remarks>
public sealed class OutputRedactor
{
    private static readonly StringComparison Comparison =
        // On Windows every one of those directories is case-insensitive.
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>A shared instance that redacts nothing and cannot be configured.</summary>
    public static OutputRedactor None { get; } = new OutputRedactor();

    /// <summary>
    /// What to substitute, longest first. This list is a set: adding the same location twice must not
    /// say it twice.
    /// </summary>
    private readonly List<(string Path, string Label)> _entries = new();

    /// <summary>Adds a location to redact, replaced with a bare <c>&lt;label&gt;</c>.</summary>
    /// <remarks>A relative path is resolved against the process working directory.</remarks>
    public OutputRedactor Add(string path, string label)
    {
        // The label is required even when the path is blank, which is otherwise a silent no-op.
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        // A shared instance mutated afterwards would change the behaviour of everything that
        // borrowed it; only a private instance accepts configuration.
        if (ReferenceEquals(this, None))
        {
            throw new InvalidOperationException("OutputRedactor.None is shared and cannot be changed");
        }
        if (string.IsNullOrWhiteSpace(path))
        {
            return this;
        }

        var marker = $"<{label}>";
        // Only a rooted path keeps its spelling as given, before GetFullPath normalises it; a
        // relative one is registered only in its full form.
        if (Path.IsPathRooted(path))
        {
            Register(path, marker);
        }
        string full;
        try
        {
            full = Path.GetFullPath(path);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Nothing more to derive; the raw spelling was registered above.
            return this;
        }
        Register(full, marker);
        var real = Resolved(full);
        // A resolved path is registered only when it differs from the full path, so a path with no
        // links is not added twice.
        if (real is not null && !string.Equals(real, full, Comparison))
        {
            Register(real, marker);
        }
        return this;
    }

    public bool IsEmpty => _entries.Count == 0;

    /// <summary>Replaces every registered location with its marker.</summary>
    /// <remarks>
    /// A placeholder rather than the remainder of the path, with ordinal literal replacement
    /// longest spelling first.
    /// </remarks>
    public string Redact(string text)
    {
        // Null text comes back as an empty string; with nothing registered the text is returned
        // unchanged.
        if (string.IsNullOrEmpty(text) || _entries.Count == 0)
        {
            return text ?? string.Empty;
        }
        foreach (var (path, label) in _entries)
        {
            text = ReplaceWhole(text, path, label);
        }
        return text;
    }

    /// <summary>
    /// Replaces each occurrence of <paramref name="path"/> only when it is a whole path, not a
    /// directory in one.
    /// </summary>
    /// <remarks>
    /// A match is not this location when the character before it continues a path or a name, or
    /// when the character after it is a letter, a digit, <c>-</c> or <c>_</c>.
    /// </remarks>
    private static string ReplaceWhole(string text, string path, string label)
    {
        var index = text.IndexOf(path, Comparison);
        if (index < 0)
        {
            return text;
        }
        var builder = new System.Text.StringBuilder(text.Length);
        // Index of the first character not yet copied to the builder.
        var copied = 0;
        while (index >= 0)
        {
            var end = index + path.Length;
            // For "/srv/data", the text "/srv/data/x" and "/srv/data.txt" are replaced, but
            // "/srv/data2" is not and neither is "/opt/srv/data", because 't' precedes it.
            var wholePath = (end == text.Length || !(char.IsLetterOrDigit(text[end]) || text[end] is '-' or '_'))
                && (index == 0 || !ContinuesAPath(text[index - 1]));
            if (wholePath)
            {
                builder.Append(text, copied, index - copied).Append(label);
                copied = end;
            }
            // Scanning continues from the end only on a whole path: from index + 1 otherwise, so a
            // directory inside another one is still reported rather than being skipped over.
            index = text.IndexOf(path, wholePath ? end : index + 1, Comparison);
        }
        // Appends whatever follows the last replaced match.
        return builder.Append(text, copied, text.Length - copied).ToString();
    }

    private static bool ContinuesAPath(char before)
        => char.IsLetterOrDigit(before) || before is '-' or '.' or '_' or '~';

    private void Register(string path, string label)
    {
        // Trimmed so that "/srv/data/" and "/srv/data" become one entry.
        var trimmed = Path.TrimEndingDirectorySeparator(path);
        var root = Path.GetPathRoot(trimmed) ?? string.Empty;
        // A filesystem root is never redacted: every path in the program starts with it.
        if (trimmed.Length == 0
            || string.Equals(trimmed, Path.TrimEndingDirectorySeparator(root), Comparison)
            || string.Equals(trimmed, root, Comparison))
        {
            // Nothing is registered for an empty path or a bare root.
            return;
        }
        foreach (var spelling in Spellings(trimmed))
        {
            // A spelling that is already present keeps the label it was registered with first.
            if (_entries.Exists(e => string.Equals(e.Path, spelling, Comparison)))
            {
                continue;
            }
            _entries.Add((spelling, label));
        }
        // Longest first, so a location inside another registered one is replaced before its parent.
        _entries.Sort((a, b) => b.Path.Length.CompareTo(a.Path.Length));
    }

    /// <summary>
    /// What <paramref name="full"/> names after every symbolic link on it is followed, or
    /// <see langword="null"/> when a component does not exist or cannot be read.
    /// </summary>
    /// <remarks>
    /// Each component is resolved in turn and the next one is joined onto the last thing that
    /// resolved. A path without a root has nothing to resolve.
    /// </remarks>
    private static string? Resolved(string full)
    {
        try
        {
            var trimmed = Path.TrimEndingDirectorySeparator(full);
            var root = Path.GetPathRoot(trimmed);
            if (string.IsNullOrEmpty(root))
            {
                return null;
            }
            var current = root;
            // Both separators are split on, so mixed spellings on Windows still yield single
            // components.
            foreach (var component in trimmed[root.Length..]
                         .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                                StringSplitOptions.RemoveEmptyEntries))
            {
                var step = Path.Combine(current, component);
                // A component that exists as neither a file nor a directory ends resolution with
                // null.
                var node = Directory.Exists(step) ? (FileSystemInfo)new DirectoryInfo(step) : new FileInfo(step);
                if (!node.Exists)
                {
                    return null;
                }
                // A component that is not a link resolves to itself; returnFinalTarget follows a
                // chain of links to its end.
                current = node.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? step;
            }
            return current;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Both spellings of one path: the platform one and, where there is a second, the other.</summary>
    /// <remarks>
    /// Windows yields the forward-slash form as well. On POSIX the two are the same thing, and
    /// treating backslash as a separator there would rewrite a filename that uses one for nothing.
    /// </remarks>
    private static IEnumerable<string> Spellings(string path)
    {
        // The platform spelling comes first, so it is the one recorded when both are new.
        yield return path;
        if (OperatingSystem.IsWindows())
        {
            yield return path.Replace('\\', '/');
        }
    }
}
