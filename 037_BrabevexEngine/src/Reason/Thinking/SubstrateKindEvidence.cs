/*
 * Decides whether a noun is known to be of a category by reading the grammar store's isa targets
 * for the noun. The category, the noun and each target are trimmed, lowercased and singularized
 * before comparing. A target matches when it equals the category, or when its last word alone
 * does.
 */
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Reason.Thinking;

/// <summary>
/// <see cref="IKindEvidence"/> backed by substrate isa. <c>isa</c>(Fido, dog) satisfies
/// which-kind (Fido is a dog).
/// </summary>
public sealed class SubstrateKindEvidence : IKindEvidence
{
    private readonly Store _triples;
    private readonly Vocab.Vocab _vocab;
    private readonly ILanguage _language;

    public SubstrateKindEvidence(Store triples, Vocab.Vocab vocab, ILanguage language)
    {
        // All three dependencies are required at construction, so the lookup never runs without
        // them.
        _triples = triples ?? throw new ArgumentNullException(nameof(triples));
        _vocab = vocab ?? throw new ArgumentNullException(nameof(vocab));
        _language = language ?? throw new ArgumentNullException(nameof(language));
    }

    public bool IsKnownKindOf(string noun, string category)
    {
        if (string.IsNullOrWhiteSpace(noun) || string.IsNullOrWhiteSpace(category))
        {
            return false;
        }

        // An input that normalizes to an empty category answers false, not a match against
        // everything.
        var cat = _language.SingularizeNoun(category.Trim().ToLowerInvariant());
        if (cat.Length == 0)
        {
            return false;
        }

        var n = noun.Trim().ToLowerInvariant();
        // The predicate lets the singularizer test candidate forms against nouns the store holds
        // as subjects.
        var singular = _language.SingularizeNoun(n, p => _triples.BySubj.ContainsKey(p));
        // Both the form as given and its singular are tried, but only once when they are the same.
        var lookups = singular == n ? new[] { n } : new[] { n, singular };
        foreach (var lookup in lookups)
        {
            foreach (var (targetSurface, _) in GrammarReasoner.IsaTargets(_triples, _vocab, lookup))
            {
                var held = _language.SingularizeNoun(targetSurface.Trim().ToLowerInvariant());
                if (string.Equals(held, cat, StringComparison.Ordinal))
                {
                    return true;
                }

                // Compares only the target's last word. For example, category "dog" matches the
                // target "hunting dog".
                var spaceAt = held.LastIndexOf(' ');
                if (spaceAt >= 0 &&
                    string.Equals(
                        _language.SingularizeNoun(held[(spaceAt + 1)..]),
                        cat,
                        StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }

        return false;
    }
}
