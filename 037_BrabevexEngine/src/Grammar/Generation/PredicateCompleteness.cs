using Brabevex.Engine.Language;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Grammar.Generation;

/// <summary>
/// Rejects realized claims that stop short of saying something: a clause or modifier that ends
/// on a function word or open punctuation ("is located in", "was the"), a ranking with no
/// standard of comparison ("a higher degree"), or a definite role with nothing to ground it
/// ("the latter", "the same").
/// </summary>
public static class PredicateCompleteness
{
    private static readonly HashSet<string> Comparatives = new(StringComparer.Ordinal)
    {
        "higher", "lower", "greater", "lesser", "better", "worse", "more", "less", "larger", "smaller",
        "bigger", "superior", "inferior",
    };

    private static readonly HashSet<string> RankingScaleNouns = new(StringComparer.Ordinal)
    {
        "state", "states", "extent", "degree", "degrees", "level", "levels", "rank", "order", "standard", "amount",
    };

    private static readonly HashSet<string> UngroundedRoleHeads = new(StringComparer.Ordinal)
    {
        "same", "other", "former", "latter", "rest", "one", "ones", "following", "above", "below",
        "next", "previous", "first", "last", "main", "remainder",
    };

    /// <summary>True when the claim text ends on a function word or open punctuation, or leaves a bracket open.</summary>
    public static bool IsIncompleteRealizedClaim(string text, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(lang);
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim().TrimEnd('.', '!', '?').TrimEnd();
        if (t.Length == 0) return true;
        if (t[^1] is ',' or ';' or ':' or '(' or '[' or '-' or '–' or '—' or '/') return true;
        if (t.Count(c => c == '(') != t.Count(c => c == ')')) return true;
        var last = LastWord(t);
        return last.Length > 0 && lang.Classify(last) is var cls && cls.IsFunction()
            && cls is not (OpClass.Pron or OpClass.PunctHard or OpClass.PunctSoft);
    }

    /// <summary>True when a modifier string ends on a function word or open punctuation.</summary>
    public static bool IsIncompleteModifier(string modifiers, ILanguage lang) =>
        !string.IsNullOrWhiteSpace(modifiers) && IsIncompleteRealizedClaim(modifiers, lang);

    /// <summary>
    /// True for a comparative with no "than": a bare comparative ("higher") or a comparative over
    /// a scale noun ("a greater extent").
    /// </summary>
    public static bool IsUngroundedRanking(string text, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(lang);
        var words = Words(text);
        if (words.Length == 0 || words.Contains("than")) return false;
        var content = words.Where(w => !lang.IsIndefiniteArticle(w) && w != lang.DefiniteArticle).ToArray();
        if (content.Length == 0 || !Comparatives.Contains(content[0])) return false;
        return content.Length == 1 || content.Skip(1).All(RankingScaleNouns.Contains);
    }

    /// <summary>True when the surface, without its determiner, is only a role word ("the latter", "the same one").</summary>
    public static bool IsUngroundedRole(string surface, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(lang);
        var words = Words(surface).Where(w => !lang.IsIndefiniteArticle(w) && w != lang.DefiniteArticle).ToArray();
        return words.Length > 0 && words.All(UngroundedRoleHeads.Contains);
    }

    private static string[] Words(string? text) =>
        (text ?? string.Empty).ToLowerInvariant()
            .Split(new[] { ' ', ',', '.', ';', ':', '!', '?' }, StringSplitOptions.RemoveEmptyEntries);

    private static string LastWord(string t)
    {
        var words = Words(t);
        return words.Length == 0 ? string.Empty : words[^1];
    }
}
