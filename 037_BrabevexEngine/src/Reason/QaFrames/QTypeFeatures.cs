using System;
using System.Collections.Generic;
using System.Linq;

namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// Canonical feature vector for a question.
///
/// The feature vector is the bridge between question text and QA
/// frame slots. The signature is deterministic: operator multiset,
/// need kinds, and discourse flags, joined in order.
/// </summary>
public sealed record QTypeFeatures(
    IReadOnlyList<string> OperatorMultiset,
    IReadOnlyList<string> NeedKinds,
    DiscourseFlags Discourse)
{
    public static readonly QTypeFeatures Empty = new(
        OperatorMultiset: Array.Empty<string>(),
        NeedKinds: Array.Empty<string>(),
        Discourse: DiscourseFlags.None);

    /// <summary>
    /// List order is kept as given, so callers must canonicalise the order first for equal features
    /// to share a signature.
    /// </summary>
    public string Signature =>
        $"ops={string.Join(',', OperatorMultiset)}|needs={string.Join(',', NeedKinds)}|disc={Discourse.Tag}";

    /// <summary>
    /// Lists compare element by element in order with ordinal comparison, so the same operators in
    /// a different order count as a different question. Record equality would only compare list
    /// references.
    /// </summary>
    public bool Equals(QTypeFeatures? other)
    {
        if (other is null) return false;
        return OperatorMultiset.SequenceEqual(other.OperatorMultiset, StringComparer.Ordinal)
            && NeedKinds.SequenceEqual(other.NeedKinds, StringComparer.Ordinal)
            && Discourse == other.Discourse;
    }

    /// <summary>
    /// The hash must agree with Equals: it uses the same ordinal, order-sensitive walk over both
    /// lists. Empty lists still add the discourse value.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var op in OperatorMultiset) hash.Add(op, StringComparer.Ordinal);
        foreach (var need in NeedKinds) hash.Add(need, StringComparer.Ordinal);
        hash.Add(Discourse);
        return hash.ToHashCode();
    }
}
