/*
 * Provides the content-based comparisons and hashes that workload records call from their custom
 * Equals and GetHashCode, for string lists, mail domain binding lists and string-to-string maps.
 */
namespace Elvitia.Srv.Abstractions.Sites;

/// <summary>
/// Shared structural-equality helpers for workload records, so collection-valued properties
/// compare by content rather than by reference.
/// </summary>
internal static class WorkloadEquality
{
    internal static bool SequenceEqual(IReadOnlyList<string> left, IReadOnlyList<string> right)
    {
        // The same instance, including both null, is equal. One null or a length mismatch fails
        // before any element is compared. Otherwise elements must match in order, using ordinal,
        // case-sensitive comparison.
        if (ReferenceEquals(left, right)) return true;
        if (left is null || right is null || left.Count != right.Count) return false;

        for (var i = 0; i < left.Count; i++)
            if (!string.Equals(left[i], right[i], StringComparison.Ordinal)) return false;

        return true;
    }

    /// <summary>
    /// Elements are compared in order using MailDomainBinding's record equality.
    /// </summary>
    internal static bool SequenceEqual(IReadOnlyList<MailDomainBinding> left, IReadOnlyList<MailDomainBinding> right)
    {
        if (ReferenceEquals(left, right)) return true;
        if (left is null || right is null || left.Count != right.Count) return false;

        for (var i = 0; i < left.Count; i++)
            if (left[i] != right[i]) return false;

        return true;
    }

    /// <summary>
    /// Order does not matter here: each key in left must exist in right with an ordinally equal
    /// value.
    /// </summary>
    internal static bool MapEqual(IReadOnlyDictionary<string, string> left, IReadOnlyDictionary<string, string> right)
    {
        if (ReferenceEquals(left, right)) return true;
        if (left is null || right is null || left.Count != right.Count) return false;

        foreach (var (key, value) in left)
            if (!right.TryGetValue(key, out var other) || !string.Equals(value, other, StringComparison.Ordinal))
                return false;

        return true;
    }

    /// <summary>
    /// Null hashes to 0. Otherwise strings are hashed ordinally and in order, matching the string
    /// SequenceEqual.
    /// </summary>
    internal static int Hash(IReadOnlyList<string>? values)
    {
        if (values is null) return 0;

        var hash = new HashCode();
        foreach (var value in values)
            hash.Add(value, StringComparer.Ordinal);
        return hash.ToHashCode();
    }

    internal static int MapHash(IReadOnlyDictionary<string, string>? values)
    {
        if (values is null) return 0;

        // Unordered combination so two maps with the same content hash identically regardless of
        // enumeration order.
        var hash = 0;
        foreach (var (key, value) in values)
            hash ^= HashCode.Combine(key, value);
        return hash;
    }
}
