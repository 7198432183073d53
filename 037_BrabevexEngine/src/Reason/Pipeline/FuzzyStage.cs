using System;
using System.Collections.Generic;
using System.Linq;
using Brabevex.Engine.Compare;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Tracing;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Reason.Pipeline;

/// <summary>
/// The fuzzy-reasoning pipeline stage as an optional system stage: <c>how likely is X a Y</c> / <c>is it likely X is a
/// Y</c>. Queries the surface-triple edges (subject keys from <see cref="ReasonerKeys.CandidateKeys"/>), grades the
/// match by strength × independent-sources through <see cref="FuzzyTruth"/>, and answers with the hedge of the resulting
/// band. No fact-strength store means zero strength, not an error. Additive and disableable (<c>BRABEVEX_FUZZY_OFF</c>).
/// </summary>
public static class FuzzyStage
{
    /// <summary><c>BRABEVEX_FUZZY_OFF</c> unset → the stage queries.</summary>
    public static bool Enabled => Environment.GetEnvironmentVariable("BRABEVEX_FUZZY_OFF") == null;

    /// <summary>Answer<c> how likely/is it likely …</c> over the fact store; <see langword="null"/> when the pipeline doesn't match or no edge matches.</summary>
    public static string? Try(Context ctx, string prompt, Tracer tracer)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(tracer);

        Query? q = Parse(ctx.Language, prompt);
        if (q is not { } QQ) return null;

        List<string> subjectKeys = ReasonerKeys.CandidateKeys(QQ.Subject, ctx.Vocab, ctx.Compounds, ctx.Entities,
                                                              ctx.Articles, ctx.NgramOracle);
        Record? match = FindClaim(ctx, subjectKeys, QQ.Goal);
        if (match == null) return null;

        var (strength, sources) = StrengthOf(ctx, match);
        // The first argument is always true here because a matched edge asserts the claim; only
        // strength and source count move the degree.
        double degree = FuzzyTruth.Degree(true, strength, sources);
        FuzzyTruth.Band band = FuzzyTruth.BandOf(degree);
        string fact = $"{QQ.Subject} is {QQ.Goal}";
        tracer.RecordInference(FuzzyTruth.ToInference(fact, degree, band, strength, sources));
        // The reply reads as the capitalised hedge, a dash, then "subject is goal", for example
        // "Probably — crows is birds." with the user's own lowercased surfaces.
        return Cap(FuzzyTruth.Hedge(band)) + " — " + fact + ".";
    }

    /// <summary>
    /// The subject surface a fuzzy-node prompt asks about, or <see langword="null"/> when the prompt isn't a likelihood
    /// query. The engine calls this to answer with a NoAnswer recovery that names the user's own subject.
    /// </summary>
    public static string? SubjectSurfaceFromPrompt(ILanguage language, string prompt)
    {
        Query? q = Parse(language, prompt);
        return q == null ? null : q.Value.Subject;
    }

    /// <summary>Subject + goal from the two query shapes, language-neutral: <c>how &lt;likelihood-word&gt; &lt;copula&gt;|it/that… S G</c> or <c>&lt;likely-aux&gt; S &lt;likelihood-word&gt; G</c>.</summary>
    private static Query? Parse(ILanguage language, string prompt)
    {
        // Lowercasing here means every later word test and the subject and goal surfaces are
        // lowercase; the triple lookups later compare lowercased heads with ordinal equality.
        string[] words = language.TrimSentenceTerminators(prompt.Trim()).Trim().ToLowerInvariant()
                               .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The shortest shapes need a lead word, a likelihood or subject word and a goal word, so
        // fewer than three words cannot yield both a subject and a goal.
        if (words.Length < 3) return null;

        // how <like> <copula>|it|that… X <G…>
        if (words[0] == "how" && language.IsLikelihoodWord(words[1]))
        {
            string[] after = words[2..];
            // Skips any run of copulas and "it"/"that", so "how likely is it that crows are birds"
            // reaches "crows are birds"; the copula left inside is then dropped by ClaimFrom.
            int z = 0;
            while (z < after.Length && (language.IsCopulaForm(after[z]) || after[z] is "it" or "that")) z++;
            return ClaimFrom(language, after[z..]);
        }
        // <likely-aux> X <like> G  ("is it likely X are Ys", "are crows likely Ys")
        if (language.IsPolarYesNoAux(words[0]))
        {
            string[] rest = words[1..];
            // In "is it likely (that) X are Ys" the leading "it", likelihood and "that" words are
            // skipped so X is taken as the subject.
            int z = 0;
            if (rest[0] == "it" && rest.Length > 1 && language.IsLikelihoodWord(rest[1]))
                while (z < rest.Length && (rest[z] is "it" or "that" || language.IsLikelihoodWord(rest[z]))) z++;
            // Without a likelihood word anywhere, a plain yes/no question is left for other
            // stages; the aux itself is already sliced off.
            return rest.Any(language.IsLikelihoodWord) ? ClaimFrom(language, rest[z..]) : null;
        }
        return null;
    }

    /// <summary>From the words after the likelihood phrase: skip a determiner, X = the next word, G = the remaining words; a flipped shape may smuggle a second copula/likelihood word into G, so drop those. X is the raw single-token surface; the store tries each subject key on CANDIDATE ORDER.</summary>
    private static Query? ClaimFrom(ILanguage language, IReadOnlyList<string> words)
    {
        int i = 0;
        // A determiner is skipped only when a word follows it, so a lone "the" becomes the subject
        // rather than leaving nothing.
        if (i < words.Count && language.Classify(words[i]) == OpClass.Det && i + 1 < words.Count) i++;
        if (i >= words.Count) return null;
        string subject = words[i];
        var goal = new List<string>();
        for (int k = i + 1; k < words.Count; k++)
        {
            string c = words[k];
            // Copula and likelihood words are dropped wherever they occur in the goal, so "crows
            // likely are birds" gives the goal "birds".
            if (language.IsCopulaForm(c) || language.IsLikelihoodWord(c)) continue;
            goal.Add(c);
        }
        // A subject with no goal words is not a likelihood query, so this returns null rather than
        // matching any edge.
        if (subject.Length == 0 || goal.Count == 0) return null;
        return new Query(subject, string.Join(' ', goal));
    }

    /// <summary>The first claim surface edge (<see cref="TripleRelation.IsA"/>/<see cref="TripleRelation.Attr"/> <c>Earth is round</c>) found under a candidate key, by key or by surface, whose Obj (goal) head matches the asked goal head.</summary>
    private static Record? FindClaim(Context ctx, IReadOnlyList<string> subjectKeys, string goal)
    {
        // Only head words are compared, so "a black bird" asked against a stored "bird" still
        // matches; an empty head means nothing can match.
        string goalHead = ctx.Language.HeadWordOf(goal).Trim().ToLowerInvariant();
        if (goalHead.Length == 0) return null;
        foreach (string key in subjectKeys)
        {
            // Key lookups come before surface lookups for each key, and keys are walked in
            // candidate order, so the first hit wins and later keys are never searched.
            foreach (Record? rec in ctx.GrammarTriples.Query(key)
                                       .Concat(ctx.GrammarTriples.QueryBySurface(key)))
            {
                if (rec.Relation is TripleRelation.IsA or TripleRelation.Attr
                    && rec.Obj is { } obj
                    && string.Equals(ctx.Language.HeadWordOf(obj.Surface).Trim().ToLowerInvariant(), goalHead, StringComparison.Ordinal))
                    return rec;
            }
        }
        return null;
    }

    /// <summary>The graded strength that site carries (strength, sources) — (0,0) when it has no graded record or there is no fact store.</summary>
    private static (double Strength, int Sources) StrengthOf(Context ctx, Record rec)
    {
        FactStrengthStore? store = ctx.FactStrengths;
        // A missing store or missing entry is graded as strength 0 with 0 sources, so the answer
        // still comes back, hedged at the lowest band, instead of failing.
        if (store == null) return (0.0, 0);
        // The strength entry is keyed by the matched edge, not by the prompt, so differently
        // worded questions that hit the same edge share one strength.
        string key = FactEdgeKey.Of(ctx.Language, rec);
        return store.TryGet(key, out FactStrengthStore.Entry e) ? (e.Strength, e.Sources) : (0.0, 0);
    }

    /// <summary>Capitalise the first letter of a hedge template for sentence start.</summary>
    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>The substrates the stage reads, plus the active language and the optional fact-strength store.</summary>
    public sealed record Context(
        Vocab.Vocab Vocab,
        CompoundStore Compounds,
        EntityStore Entities,
        ArticleStore Articles,
        Substrate.GrammarTriples.Store GrammarTriples,
        NgramOracle NgramOracle,
        ILanguage Language,
        FactStrengthStore? FactStrengths = null);

    private readonly record struct Query(string Subject, string Goal);
}
