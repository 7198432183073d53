using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Compare;

/// <summary>
/// Prose for a <see cref="ComparisonResult"/>: what both subjects share, where they differ on the
/// same relation, then what only one of them has. Every connective comes from the language's
/// <see cref="ComparisonConnectives"/>; a slot the language leaves empty degrades to a bare clause.
/// </summary>
public static class ComparisonRenderer
{
    private const int MaxPerKind = 3;

    public static string Render(SubjectGather.Context ctx, ILanguage lang, ComparisonResult cmp)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(lang);
        ArgumentNullException.ThrowIfNull(cmp);
        var words = lang.ComparisonConnectives;
        string a = Name(cmp.SubjA), b = Name(cmp.SubjB);
        string and = lang.CoordinatingConjunction;
        var sentences = new List<string>();

        foreach (var s in cmp.Shared.Take(MaxPerKind))
        {
            if (string.IsNullOrWhiteSpace(s.Obj)) continue;
            bool copular = IsCopular(s.Relation);
            string predicate = copular && words.SharedCopulaPast.Length > 0
                ? words.SharedCopulaPast
                : Predicate(lang, s.Relation, s.Verb, s.RecordA);
            string subjects = and.Length > 0 ? $"{a} {and} {b}" : $"{a}, {b}";
            sentences.Add(Join(words.Both, subjects, predicate, s.Obj));
        }

        foreach (var d in cmp.PairedDiffs.Take(MaxPerKind))
        {
            string left = Join(a, Predicate(lang, d.Relation, d.Verb, d.RecordA), d.ObjA);
            string right = Join(b, Predicate(lang, d.Relation, d.Verb, d.RecordB), d.ObjB);
            sentences.Add(words.While.Length > 0
                ? $"{left}, {words.While} {right}"
                : $"{left}{words.ClauseSeparator} {right}");
        }

        var uniqueA = cmp.UniqueA.Take(MaxPerKind).Select(u => Join(a, Predicate(lang, u.Relation, u.Verb, u.Record), u.ObjectSurface)).ToList();
        var uniqueB = cmp.UniqueB.Take(MaxPerKind).Select(u => Join(b, Predicate(lang, u.Relation, u.Verb, u.Record), u.ObjectSurface)).ToList();
        sentences.AddRange(uniqueA);
        for (int i = 0; i < uniqueB.Count; i++)
        {
            // The first of B's own facts after A's is marked as the contrast.
            bool contrast = i == 0 && uniqueA.Count > 0 && words.InContrast.Length > 0;
            sentences.Add(contrast ? words.InContrast + " " + uniqueB[i] : uniqueB[i]);
        }

        return string.Join(' ', sentences.Where(s => s.Length > 0).Select(Terminate));
    }

    private static string Name(SubjectFacts facts)
        => string.IsNullOrWhiteSpace(facts.Display) ? facts.Subject : facts.Display;

    private static bool IsCopular(TripleRelation relation) => relation is TripleRelation.IsA or TripleRelation.Attr;

    // The predicate a record's relation is spoken with: its copula for a class or property, the
    // possession verb for Has, else the stored verb.
    private static string Predicate(ILanguage lang, TripleRelation relation, string verb, Record record)
    {
        bool past = record.Tense == FactTense.Past;
        bool plural = lang.TakesPluralAgreement(record.Subj.Surface);
        if (IsCopular(relation)) return lang.CopulaFor(past, plural);
        if (relation == TripleRelation.Has) return past ? lang.PastTense("have") : plural ? "have" : lang.PresentTenseThirdPerson("have");
        return verb;
    }

    private static string Join(params string?[] parts)
        => string.Join(' ', parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()));

    private static string Terminate(string sentence)
    {
        var s = char.ToUpperInvariant(sentence[0]) + sentence[1..];
        return s.EndsWith('.') ? s : s + ".";
    }
}
