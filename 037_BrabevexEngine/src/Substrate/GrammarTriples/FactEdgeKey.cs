namespace Brabevex.Engine.Substrate.GrammarTriples;

using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Language;

/// <summary>
/// Canonical key for one fact edge in the substrate — subject has a relation to an object.
///
/// <see cref="FactEdgeKey.Of(ILanguage, Record)"/> returns the composite <c>subject|RELATION|object</c>,
/// with the subject lowercased, the object stripped of a leading determiner and lowercased, and the
/// object normalized to <c>∅</c> when null or empty.
/// </summary>
public static class FactEdgeKey
{
    /// <summary>
    /// This marker stands for a missing object, so "sam|Owns|" and an edge with a null object both
    /// become "sam|Owns|∅".
    /// </summary>
    private const string NoObject = "∅";

    public static string Of(ILanguage language, Record r) => Of(language, r.Subj.Surface, r.Relation, r.Obj?.Surface);

    public static string Of(ILanguage language, string subjectSurface, TripleRelation relation, string? objectSurface)
    {
        string canonicalObj = CanonicalObject(language, objectSurface);
        // The relation is written with its default ToString, so it is the enum name and its case
        // is kept, while the subject is lower-cased but not stripped of determiners.
        return subjectSurface.ToLowerInvariant() + "|" + relation + "|" + canonicalObj;
    }

    private static string CanonicalObject(ILanguage language, string? objectSurface)
    {
        if (string.IsNullOrEmpty(objectSurface)) return NoObject;
        string stripped = language.StripLeadingDeterminer(objectSurface);
        // If stripping leaves nothing, as when the object is only a determiner, the original
        // surface is used instead so the key never has an empty object.
        return (stripped.Length == 0 ? objectSurface : stripped).ToLowerInvariant();
    }
}
