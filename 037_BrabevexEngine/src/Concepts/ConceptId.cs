namespace Brabevex.Engine.Concepts;

/// <summary>
/// Stable, language-agnostic identity for a concept — the row key that multiple
/// surface forms (one per language) all bind to.
///
/// <para>
/// The id is a lowercase slug; the <see cref="IConceptMap"/> maps surface forms to slugs.
/// </para>
/// </summary>
public readonly record struct ConceptId(string Slug) : IComparable<ConceptId>
{
    public string Slug { get; init; } = Slug;

    /// <summary>Sentinel for "no concept" — distinct from any real binding.</summary>
    public static ConceptId None { get; } = default;

    public bool IsNone => string.IsNullOrEmpty(Slug);

    public static ConceptId Of(string slug)
    {
        // Null, empty or all-whitespace slugs throw here, so Of never returns None.
        ArgumentException.ThrowIfNullOrWhiteSpace(slug);
        // Normalise to lowercase ASCII at construction so callers don't have to.
        var norm = slug.Trim().ToLowerInvariant();
        for (var i = 0; i < norm.Length; i++)
        {
            var c = norm[i];
            // Runs after lowercasing, so "Eat" becomes "eat", while spaces, dots or non-ASCII
            // letters throw.
            if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_'))
                throw new ArgumentException($"Concept slug '{slug}' must be [a-z0-9_-] only.", nameof(slug));
        }
        return new ConceptId(norm);
    }

    /// <summary>
    /// Null slugs sort as empty, so None orders before every real id.
    /// </summary>
    public int CompareTo(ConceptId other) => string.CompareOrdinal(Slug ?? string.Empty, other.Slug ?? string.Empty);
    public override string ToString() => IsNone ? "C#none" : $"C:{Slug}";
}
