using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AlnoVio.Values;

namespace AlnoVio.Indexing;

/// <summary>
/// What a container keeps an index over.
/// <para>
/// <b>The paths are sets, not one shape.</b> <see cref="IncludedPaths"/> and
/// <see cref="ExcludedPaths"/> are both optional — a policy with no included paths
/// defaults to <c>$.*</c> — and both fold into one membership decision,
/// <see cref="Indexes"/>/<see cref="ShouldIndex"/>: a path is indexed iff it matches
/// at least one included pattern and no excluded one.
/// </para>
/// </summary>
public sealed class IndexingPolicy
{
    private readonly List<string> _includedPaths;
    private readonly List<string> _excludedPaths;

    /// <summary>The default value-size cap, in bytes.</summary>
    public const int DefaultMaxIndexableValueBytes = 1024;

    /// <param name="mode">What the container keeps over.</param>
    /// <param name="includedPaths">
    /// Path patterns to index — defaults to <c>$.*</c> (every path) when
    /// omitted. See <see cref="IncludedPaths"/>.
    /// </param>
    /// <param name="excludedPaths">
    /// Path patterns never indexed even when an <paramref name="includedPaths"/> entry
    /// would otherwise match. Omitted/empty excludes nothing.
    /// </param>
    /// <param name="maxIndexableValueBytes">
    /// Values whose estimated encoded size exceeds this are not indexed. Must not be
    /// negative.
    /// </param>
    public IndexingPolicy(IndexingMode mode = IndexingMode.Consistent,
        IEnumerable<string>? includedPaths = null,
        IEnumerable<string>? excludedPaths = null,
        int maxIndexableValueBytes = DefaultMaxIndexableValueBytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maxIndexableValueBytes);
        Mode = mode;
        // Only a null list gets the $.* default. A non-null empty list stays empty, and then no
        // path matches an included pattern, so nothing is indexed. ToList copies both lists, so
        // later changes to the caller's collections do not reach the policy.
        _includedPaths = (includedPaths ?? new[] { "$.*" }).ToList();
        _excludedPaths = (excludedPaths ?? Array.Empty<string>()).ToList();
        MaxIndexableValueBytes = maxIndexableValueBytes;
    }

    /// <summary>What the container keeps over.</summary>
    public IndexingMode Mode { get; }

    /// <summary>
    /// The paths to index — each a simple pattern matched against a node's path
    /// (<c>$.*</c> default, <c>$.x</c>, <c>$.x*</c>).
    /// </summary>
    public IReadOnlyList<string> IncludedPaths => _includedPaths;

    /// <summary>
    /// Path patterns never indexed even when an <see cref="IncludedPaths"/> entry would
    /// otherwise match. Empty when nothing is excluded.
    /// </summary>
    public IReadOnlyList<string> ExcludedPaths => _excludedPaths;

    /// <summary>The value-size cap (see <see cref="DefaultMaxIndexableValueBytes"/>).</summary>
    public int MaxIndexableValueBytes { get; }

    /// <summary>Whether a value at <paramref name="path"/> (normalized) under this policy is indexable.</summary>
    /// <remarks>
    /// Skips the composite kinds (<see cref="ElvitiaTypeCode.Array"/>/
    /// <see cref="ElvitiaTypeCode.Object"/>) and any value over
    /// <see cref="MaxIndexableValueBytes"/>.
    /// </remarks>
    public bool ShouldIndex(string path, ElvitiaValue value)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        // Mode None turns every path off before any pattern is tried.
        if (Mode == IndexingMode.None || value.TypeCode.IsComposite())
        {
            return false;
        }

        // A path is indexed iff it matches at least one included pattern and no excluded
        // one - exclusion beats inclusion.
        if (_excludedPaths.Any(pattern => Matches(pattern, path)))
        {
            return false;
        }

        if (!_includedPaths.Any(pattern => Matches(pattern, path)))
        {
            return false;
        }

        // The cap is inclusive. Types other than Utf8 and Binary are estimated at 16 bytes, so
        // with a cap below 16 only short strings and binaries are indexed.
        return EstimateSize(value) <= MaxIndexableValueBytes;
    }

    /// <summary>
    /// Whether any included pattern matches <paramref name="path"/> (normalized), with
    /// none of the excluded patterns matching. Always false when <see cref="Mode"/> is
    /// <see cref="IndexingMode.None"/>.
    /// </summary>
    public bool Indexes(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        if (Mode == IndexingMode.None)
        {
            return false;
        }

        // This is the same membership rule as ShouldIndex, without the type and size checks.
        if (_excludedPaths.Any(pattern => Matches(pattern, path)))
        {
            return false;
        }

        return _includedPaths.Any(pattern => Matches(pattern, path));
    }

    /// <summary>
    /// Matches a simple glob pattern against a path (a leading <c>$.</c> is ignored on
    /// both): <c>$.*</c> or <c>*</c> (matches everything), an exact path, or a pattern
    /// ending in <c>*</c> (or <c>/*</c>) that matches every path starting with what
    /// precedes it.
    /// </summary>
    private static bool Matches(string pattern, string path)
    {
        if (pattern is "$.*" or "*")
        {
            return true; // the cheapest, most common case since it's the default
        }

        // Both sides drop a leading "$.", so "$.x" and "x" match each other.
        string p = NormalizeLeading(pattern);
        string q = NormalizeLeading(path);

        if (p.EndsWith("/*", StringComparison.Ordinal))
        {
            return q.StartsWith(p[..^2], StringComparison.Ordinal);
        }

        if (p.EndsWith('*'))
        {
            return q.StartsWith(p[..^1], StringComparison.Ordinal);
        }

        // Ordinal comparison makes the match case-sensitive and exact.
        return string.Equals(p, q, StringComparison.Ordinal);
    }

    // Drops a leading "$.".
    private static string NormalizeLeading(string path) =>
        path.StartsWith("$.", StringComparison.Ordinal)
            ? path[2..]
            : path;

    // An approximation good enough to gate the size cap without encoding twice.
    private static int EstimateSize(ElvitiaValue value) => value.TypeCode switch
    {
        ElvitiaTypeCode.Utf8 => Encoding.UTF8.GetByteCount(value.AsString),
        ElvitiaTypeCode.Binary => value.AsBinary.Length,
        _ => 16,
    };

    /// <summary>Indexes everything (every path in the container), consistently.</summary>
    public static IndexingPolicy IndexEverything { get; } = new();

    /// <summary>Indexes nothing (<see cref="IndexingMode.None"/>).</summary>
    public static IndexingPolicy Declared { get; } = new(mode: IndexingMode.None);
}
