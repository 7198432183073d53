using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Mining;

/// <summary>
/// Mines cause-relation candidates from the engine's own unsupervised
/// co-occurrence oracle + grammar triples, ranked by how strongly usage shows a
/// causal verb spanning two known nouns, then, with human approval, writes each
/// as a sourced grammar triple (<c>cause</c> is a <see cref="Tokens.OpClass.Verb"/>).
/// A dismissed pair is skipped via <see cref="ICoocDismissals"/>. A heuristic-discovery tool.
/// </summary>
public static class CoocCausalMiner
{
    /// <summary>The fixed source URL stamped on approved candidates (provenance only).</summary>
    public const string ApprovedSourceUrl = "https://curated.example/cooc-approved-v1";

    public sealed record Context(NgramOracle Oracle, Vocab.Vocab Vocab, Store Grammar, ILanguage Language);

    public sealed record Options(int MinCount = 1, int Limit = 100);

    /// <summary>
    /// Candidates in descending observed-count order (tie-breaks by surface, for a stable
    /// result): <c>X verb Y</c> trigrams whose middle is a known causal verb and whose outer
    /// words are both nouns, with an existing causal pair and dismissed proposals subtracted.
    /// </summary>
    public static IReadOnlyList<CoocCandidate> Mine(Context ctx, Options options, ICoocDismissals dismissed)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(dismissed);

        if (ctx.Oracle.IsEmpty) return Array.Empty<CoocCandidate>();

        var forms = CausalForms(ctx.Language);
        if (forms.Count == 0) return Array.Empty<CoocCandidate>();

        // Pairs already stored as a causal fact are collected once up front so the trigram loop
        // can drop them with a set lookup.
        var existing = ExistingCausalPairs(ctx.Grammar, forms);
        // A MinCount of zero or below is clamped to 1, so a trigram must have been seen at least
        // once to count.
        ulong min = (ulong)Math.Max(1, options.MinCount);
        var seen = new HashSet<(string, string)>();
        var results = new List<CoocCandidate>();

        // Each trigram is (left, mid, right) ids; only the middle word is tested as the verb, so
        // "fire causes smoke" gives cause "fire" and effect "smoke".
        foreach (var (key, count) in ctx.Oracle.Trigrams)
        {
            if (count < min) continue;
            var (left, mid, right) = key;

            string verb = Surface(ctx.Vocab, mid);
            // The forms set ignores case, so a capitalised verb surface still matches.
            if (!forms.Contains(verb)) continue;

            if (!IsNoun(ctx.Vocab, left) || !IsNoun(ctx.Vocab, right)) continue;
            string cause = Surface(ctx.Vocab, left).ToLowerInvariant();
            string effect = Surface(ctx.Vocab, right).ToLowerInvariant();
            // An id outside the vocabulary yields an empty surface; empty or self-referential
            // pairs are never proposed.
            if (cause.Length == 0 || effect.Length == 0 || cause == effect) continue;

            var key2 = (cause, effect);
            // The same lowercased pair can come from several trigrams, for example "causes" and
            // "caused"; only the first one reached is kept, with that trigram's verb and count,
            // and later ones are dropped rather than summed.
            if (!seen.Add(key2)) continue;
            if (existing.Contains(key2)) continue;
            if (dismissed.IsDismissed(cause, effect)) continue;

            results.Add(new CoocCandidate(cause, effect, verb, count));
        }

        return results
            .OrderByDescending(c => c.Count)
            .ThenBy(c => c.CauseSurface, StringComparer.Ordinal)
            .ThenBy(c => c.EffectSurface, StringComparer.Ordinal)
            .Take(Math.Max(1, options.Limit))
            .ToList();
    }

    /// <summary>
    /// Approve one candidate: write a cause triple as a sourced grammar fact and ensure
    /// both nouns exist and are <see cref="OpClass.CommonNoun"/> (unchanged if already
    /// a common or proper noun). Returns false when no fact was recorded.
    /// Throws <see cref="ArgumentException"/> on an empty surface.
    /// </summary>
    public static bool ApproveAsEdge(Store grammar, Vocab.Vocab vocab, string causeSurface, string effectSurface)
    {
        ArgumentNullException.ThrowIfNull(grammar);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(causeSurface);
        ArgumentNullException.ThrowIfNull(effectSurface);

        // Surfaces are trimmed and lowercased to the same key form Mine produces, so an approved
        // pair matches later lookups.
        string cause = causeSurface.Trim().ToLowerInvariant();
        string effect = effectSurface.Trim().ToLowerInvariant();
        if (cause.Length == 0 || effect.Length == 0)
            throw new ArgumentException("cause and effect surfaces are required");

        // The "cause" verb is interned and classed as a verb on every call, so the recorded
        // triple's verb always exists in the vocabulary.
        uint causeVerbId = vocab.Intern("cause");
        vocab.SetClass(causeVerbId, OpClass.Verb);
        ClassifyNounIfUnset(vocab, cause);
        ClassifyNounIfUnset(vocab, effect);

        var subj = new TripleEntity(cause, null, null, 0);
        var obj = new TripleEntity(effect, null, null, 0);

        var triple = new Triple
        {
            Subject = subj,
            Relation = TripleRelation.Did,
            Verb = "cause",
            Object = obj,
            Modifiers = Array.Empty<string>(),
            SentenceIndex = 0,
            SubordIntroducer = null,
        };

        var outcome = grammar.RecordFactWithSource(triple, ApprovedArticleId,
            new Source(SourceKind.Curated, ApprovedSourceUrl, 0));
        // A null outcome from the store means no fact was written, reported to the caller as
        // false.
        return outcome is not null;
    }

    /// <summary>
    /// Inflected + base forms of the language's causal verbs, lowercased.
    /// </summary>
    private static HashSet<string> CausalForms(ILanguage language)
    {
        var forms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var infinitive in language.CausalVerbs)
        {
            var trimmed = infinitive.Trim().ToLowerInvariant();
            if (trimmed.Length == 0) continue;
            forms.Add(trimmed);
            // Inflections are built by plain suffixing, so "cause" also yields "causes", "caused"
            // and "causeed"; irregular forms are not produced.
            forms.Add(trimmed + "s");
            forms.Add(trimmed + "d");
            forms.Add(trimmed + "ed");
        }
        return forms;
    }

    /// <summary>
    /// Existing <see cref="TripleRelation.Did"/> triples whose verb is a causal form,
    /// keyed by (subject surface, object surface) lowercased: proposing one of these
    /// would just relabel a pair the user already has (including a proper-name subject,
    /// which the one-word <see cref="Mine"/> heuristic can't catch).
    /// </summary>
    private static HashSet<(string, string)> ExistingCausalPairs(Store grammar, HashSet<string> forms)
    {
        var pairs = new HashSet<(string, string)>();
        foreach (var rec in grammar.Records)
        {
            // Only Did triples that have an object can form a (cause, effect) pair.
            if (rec.Relation != TripleRelation.Did || rec.Obj is null) continue;
            if (!forms.Contains(rec.Verb)) continue;
            pairs.Add((rec.Subj.Surface.ToLowerInvariant(), rec.Obj.Surface.ToLowerInvariant()));
        }
        return pairs;
    }

    /// <summary>Classify the surface as a common noun unless it is already a common or proper noun.</summary>
    private static void ClassifyNounIfUnset(Vocab.Vocab vocab, string surface)
    {
        uint id = vocab.Intern(surface);
        var current = vocab.Class(id);
        if (current != OpClass.CommonNoun && current != OpClass.ProperNoun)
            vocab.SetClass(id, OpClass.CommonNoun);
    }

    private static bool IsNoun(Vocab.Vocab vocab, uint id)
    {
        // Ids beyond the vocabulary are treated as non-nouns instead of being passed to Class.
        if (id >= (uint)vocab.Count) return false;
        var c = vocab.Class(id);
        return c == OpClass.CommonNoun || c == OpClass.ProperNoun;
    }

    private static string Surface(Vocab.Vocab vocab, uint id)
        => id < (uint)vocab.Count ? vocab.Surface(id) : string.Empty;

    /// <summary>The fixed provenance id approved triples are stamped with (fnv1a of <see cref="ApprovedSourceUrl"/>).</summary>
    public static uint ApprovedArticleId { get; } = Fnv1a(ApprovedSourceUrl);

    private static uint Fnv1a(string s)
    {
        // FNV-1a over UTF-16 chars: start from the offset basis, and for each char xor then
        // multiply by the prime, wrapping at 32 bits.
        uint h = 2166136261u;
        foreach (char c in s) { h ^= c; h *= 16777619u; }
        return h;
    }
}
