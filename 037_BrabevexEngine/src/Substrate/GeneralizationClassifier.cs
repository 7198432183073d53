using Brabevex.Engine.Language;
using Brabevex.Engine.Vocab;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// Classifies a subject surface as universal, instance or generic from a closed
/// quantifier/demonstrative test, the vocab's word class, and capitalization.
/// </summary>
public static class GeneralizationClassifier
{
    /// <summary>The classifiable cases only; a blank subject is <see cref="GeneralizationLevel.Unknown"/>.</summary>
    public static GeneralizationLevel Of(ILanguage language, Vocab.Vocab vocab, string subjectSurface)
    {
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(vocab);
        // Whitespace-only input counts as blank too, and this check also makes surf[0] below safe.
        if (string.IsNullOrWhiteSpace(subjectSurface)) return GeneralizationLevel.Unknown;
        var surf = subjectSurface.Trim();
        var lower = surf.ToLowerInvariant();
        // First whitespace-delimited token only: "all men", "any dog", "every cat" are all universal
        // subjects; the multi-word remainder does not change the classification on its own.
        var sp = lower.IndexOf(' ', StringComparison.Ordinal);
        var first = sp < 0 ? lower : lower[..sp];
        // The quantifier test runs first, so "all Romans" is universal even though the subject is
        // capitalized.
        if (language.IsUniversalQuantifier(first)) return GeneralizationLevel.Universal;
        // A demonstrative is instance-referring exactly the way a proper noun is — it points at a
        // particular.
        foreach (var dem in language.Demonstratives)
            if (string.Equals(dem, first, StringComparison.Ordinal)) return GeneralizationLevel.Instance;
        // Vocab-class test: a proper noun or pronoun is an instance; any other known class is generic.
        if (vocab.TryGetId(lower, out var subjId))
        {
            var cls = vocab.Class(subjId);
            // Vocab lookup uses the whole lowercased surface, not just the first token.
            if (cls is Brabevex.Engine.Tokens.OpClass.ProperNoun or Brabevex.Engine.Tokens.OpClass.Pron)
                return GeneralizationLevel.Instance;
            // An Unknown class falls through to the capitalization test instead of counting as
            // generic.
            if (cls != Brabevex.Engine.Tokens.OpClass.Unknown)
                return GeneralizationLevel.Generic;
        }
        // Otherwise the capitalization heuristic: a capitalized subject names an instance.
        return char.IsUpper(surf[0]) ? GeneralizationLevel.Instance : GeneralizationLevel.Generic;
    }
}
