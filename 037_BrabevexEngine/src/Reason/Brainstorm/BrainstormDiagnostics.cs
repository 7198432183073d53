using Brabevex.Engine.Compare;
using System.Globalization;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Tokens;
using GrammarTriples = Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Reason.Brainstorm;

/// <summary>
/// Pure read-only interface over the Brabevex store. This is what brainstorm lenses
/// see — nothing else, not even byte-grep of source text (doc/30 REVISION 4).
/// Match-key resolution goes through <see cref="ReasonerKeys"/> — the SAME rule
/// compare/define use internally (ADR‑0008 R1).
/// </summary>
public static class BrainstormDiagnostics
{
    /// <summary>
    /// Gather every fact the Brabevex store has about <paramref name="subject"/>
    /// across all POS variants and as both subject and object. Includes grammar
    /// triples AND articles AND compounds AND entities, and multiple Vocab IDs
    /// for homographs.
    ///
    /// This is the BROAD pool. Each brainstorm lens is expected to materialize
    /// signals over this pool and apply its own selection — no central ranker.
    /// </summary>
    public static List<GrammarTriples.Record> Gather(BrainstormContext ctx, string subject)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentException.ThrowIfNullOrWhiteSpace(subject);

        // The same key list feeds both the forward and the surface queries below, so a record
        // reachable by several keys is still gathered once.
        var keys = ReasonerKeys.SubjectCandidateKeys(
            subject, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.Ngrams);

        // The set is there only for de-duplication, while the list keeps first-seen order, which
        // later report output follows.
        var bagged = new HashSet<GrammarTriples.Record>();
        var all = new List<GrammarTriples.Record>();

        foreach (var key in keys)
        {
            // query() is tokenId-indexed: homograph variants share one tokenId
            // even when POS tags differ (500-base IDs are {key}·POS). Records with
            // the same canonical tokenId will be merged; consumers can filter by
            // the POS or surface fields (recovered from Lemma) for variant detail.
            foreach (var rec in ctx.Grammar.Query(key))
                if (bagged.Add(rec)) all.Add(rec);

            // queryBySurface: matches Lemma, Surface, or slot-object field.
            // This catches `Surface == "bank"` AND `Surface == "water transfers"` —
            // the lowercased phrase lives in X.Surface. Subject-index backed.
            foreach (var rec in ctx.Grammar.QueryBySurface(key))
                if (bagged.Add(rec)) all.Add(rec);
        }

        // Competing senses are dropped first, then each `When` anchor is
        // reattached to the other facts of its sentence.
        return ReattachStrandedDates(ReasonerKeys.ExcludeCompetingSenses(all, subject, ctx.Compounds, ctx.Articles));
    }

    // Tokenized temporal/locational anchors that came back WITHOUT their fact
    // (a bracket glued to a number leaves the When orphaned). Re-associate
    // each to a fact sharing its sentence so the date/place survives for
    // enrichment. Absorbs the nouns the way _ResolveTokenizedAnchor absorbs the
    // tokenized verb (doc/new_capabilities.md).
    private static List<Record> ReattachStrandedDates(List<Record> records)
    {
        // The key is article plus sentence, so anchors are only ever shared within one sentence
        // and never across sentences or articles.
        var spans = new Dictionary<(uint ArticleId, uint SentenceIdx), string>();
        foreach (var r in records)
        {
            if (r.Relation != TripleRelation.When) continue;
            var anchor = r.Obj;
            if (anchor != null &&
                !string.IsNullOrWhiteSpace(anchor.Surface))
                spans.TryAdd((r.ArticleId, r.SentenceIdx), anchor.Surface.Trim());
        }
        // With no anchors the input list itself is returned, not a copy.
        if (spans.Count == 0) return records;

        var withAnchors = new List<Record>(records.Count);
        foreach (var r in records)
        {
            // When records themselves, facts in sentences without an anchor, and facts whose
            // modifiers already parse to a year pass through unchanged, so a fact never gains a
            // second date.
            if (r.Relation == TripleRelation.When ||
                !spans.TryGetValue((r.ArticleId, r.SentenceIdx), out var surface) ||
                LensSignals.ParseYear(r.ModifiersJoined) > 0)
            {
                withAnchors.Add(r);
                continue;
            }
            // For example, an anchor "1998" turns modifiers "north" into "north|in 1998", and
            // empty modifiers into just "in 1998".
            var span = "in " + surface;
            // The with-expression produces a new record, so the stored fact is not altered; the
            // copy may differ by value from the record the gather step de-duplicated.
            withAnchors.Add(r with
            {
                ModifiersJoined = r.ModifiersJoined.Length == 0 ? span : r.ModifiersJoined + "|" + span
            });
        }
        return withAnchors;
    }

    /// <summary>
    /// Detect whether a bare-word subject resolves to multiple articles where the
    /// highest-scoring proper/noun article stands out as a corpus-canonical owner,
    /// but lower-scoring common-vocab noun articles also exist. When so, returns
    /// the canonical key and its homonym siblings for the
    /// command.brainstorm.ambiguous lang cell.
    ///
    /// Returns null when the subject is multi-word, has its own subject-article,
    /// or when there's a single dominant match (no ambiguity worth surfacing).
    /// </summary>
    public static (string CanonicalKey, IReadOnlyList<string> Homonyms)? DetectAmbiguity(
        BrainstormContext ctx, string subject)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentException.ThrowIfNullOrWhiteSpace(subject);

        var bare = subject.Trim();
        // Any subject containing a space counts as multi-word and is never checked for ambiguity.
        if (bare.Contains(' ')) return null;
        // A bare word owning its own subject-article is a deliberate topic —
        // not ambiguity: "rain" (the noun) must never surface as a homonym of
        // the verb "ain". Own-article words skip detection entirely.
        if (BareWordHasOwnArticle(ctx, bare)) return null;

        var matches = ReasonerKeys.AmbiguousCandidates(
            bare, ctx.Compounds, ctx.Articles);
        // Ambiguity needs at least two candidates; the code treats the first entry as the
        // top-scoring one.
        if (matches.Count < 2) return null;

        var topScore = matches[0].HitCount;
        // A top score of zero or below makes the 50% threshold meaningless, so no note is
        // produced.
        if (topScore <= 0) return null;

        // Secondary homonyms must be within 50% of the top score to be meaningful.
        var homonyms = matches.Skip(1)
            .Where(m => m.HitCount >= topScore * 0.5)
            .Select(m => m.Surface)
            .Take(3)
            .ToList();

        // For example, with a top score of 10, siblings scoring 5 or more qualify, at most three
        // of them, and the top key itself is never listed as a homonym.
        return homonyms.Count == 0
            ? null
            : (matches[0].Surface, homonyms);
    }

    /// <summary>Build the ambiguity + sense note prepended to brainstorm output.
    /// Returns empty string when neither notice applies.</summary>
    public static string AmbiguityNote(BrainstormContext ctx, string subject)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentException.ThrowIfNullOrWhiteSpace(subject);

        // The subject is passed to the format as typed, while the homonyms come from the candidate
        // keys.
        if (DetectAmbiguity(ctx, subject) is not var (canon, homonyms)) return string.Empty;

        var format = ctx.Language.CommandBrainstormAmbiguous;
        // An empty language format turns the notice off for that language instead of producing a
        // bare or broken sentence.
        return format.Length == 0
            ? string.Empty
            : string.Format(CultureInfo.InvariantCulture, format, subject, JoinWithOr(homonyms));
    }

    /// <summary>
    /// Three or more items get an Oxford comma: "a, b, or c".
    /// </summary>
    private static string JoinWithOr(IReadOnlyList<string> alternatives) =>
        alternatives.Count switch
        {
            0 => string.Empty,
            1 => alternatives[0],
            2 => $"{alternatives[0]} or {alternatives[1]}",
            _ => $"{string.Join(", ", alternatives.Take(alternatives.Count - 1))}, or {alternatives[^1]}",
        };

    // Ownership is decided on ALREADY-TOKENIZED state — doc/03 "the bottom
    // half of INPUT_PROCESSING_PIPELINE.md says policy takes the tokenized
    // sentence as input; at that point the classifier has already fired."
    // Interpreter.Compare resolves its noun/article entities THROUGH the
    // classifier edge (register the form → classify → resolve the tagged
    // variant), so the bare-keyed TokenId already encodes the decision ("rain"
    // → noun token + SentenceCount 15), while "rained" stays verb-only. A
    // byte-level "does this word name an article" check would contradict the
    // tokenizer and mis-predict ambiguity on those exact words. No corpus
    // drafting, no factorization patterns, no surface heuristic — the articles
    // store carries sentence counts structurally (ADR-0010 §3.4.x).
    private static bool BareWordHasOwnArticle(BrainstormContext ctx, string word)
    {
        // The lookup is lowercased, so "Rain" and "rain" decide ownership in the same way.
        if (!ctx.Vocab.TryGetId(word.ToLowerInvariant(), out var baseId)) return false;
        // Only the bare variant, sub-ID 0, is checked; a tagged variant owning an article does not
        // count as the bare word owning it.
        var bareTokenKey = TokenId.From(baseId, 0);
        // This scans every article on each call, so its cost grows with the size of the article
        // store.
        foreach (var article in ctx.Articles.All)
            if (article.Subject.Equals(bareTokenKey) && article.SentenceCount > 0)
                return true;
        return false;
    }

    /// <summary>Gather reverse CAUSAL facts — facts from the subject's
    /// bucket where the subject is the Obj of a causal verb relation. These
    /// carry the cause slot that's invisible to forward queries.</summary>
    public static List<Record> GatherReverseCausal(BrainstormContext ctx, string subject)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentException.ThrowIfNullOrWhiteSpace(subject);

        var keys = ReasonerKeys.SubjectCandidateKeys(
            subject, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.Ngrams);

        var seen = new HashSet<Record>();
        var caused = new List<Record>();
        foreach (var key in keys)
            foreach (var rec in ctx.Grammar.QueryReverse(key))
                if (ctx.Language.IsCausalVerb(rec.Verb) && seen.Add(rec)) caused.Add(rec);
        return caused;
    }

    /// <summary>Run all lenses and collect per-lens selections. The central
    /// BUILD-time measurement primitive. Each lens explicitly materializes from
    /// its own perspective (doc/04 §8 Lens Models) — ontological, pragmatic,
    /// arithmetic, temporal, spatial, causal, informational, operational,
    /// contrastive, quantifier.</summary>
    public static BrainstormReport Report(
        BrainstormContext ctx,
        string subject,
        IReadOnlyList<Lens> lenses,
        int topPerLens = 8)
    {
        ArgumentNullException.ThrowIfNull(lenses);
        var raw = Gather(ctx, subject);
        // The signals are expected to be index-aligned with the raw facts; the pairing loop below
        // depends on that order.
        var signals = LensSignals.MaterializeAll(ctx, raw);

        var allFacts = new List<SignalDump>(raw.Count);
        for (int i = 0; i < raw.Count; i++)
            allFacts.Add(new SignalDump(raw[i], signals[i]));

        var perLens = new List<LensSelection>(lenses.Count);
        foreach (var lens in lenses)
        {
            var scored = new List<(Record Record, double Score)>();
            foreach (var dump in allFacts)
            {
                var score = lens.SelectionPredicate(dump.Signals);
                // A score of zero or below means the lens does not select the fact, and it is left
                // out of Covered as well as Top.
                if (score > 0) scored.Add((dump.Record, score));
            }
            // The sort is not stable, so facts with equal scores may come out in any order.
            scored.Sort((a, b) => b.Score.CompareTo(a.Score));
            // When fewer than topPerLens facts score, the full list is kept; a topPerLens of zero
            // or less leaves Top empty only in the zero case, and a negative value makes GetRange
            // throw.
            var top = scored.Count > topPerLens ? scored.GetRange(0, topPerLens) : scored;
            perLens.Add(new LensSelection(lens.Id, scored.Count, top));
        }
        return new BrainstormReport(subject, raw.Count, allFacts, perLens);
    }

    /// <summary>Human-readable one-line rendering of a fact, for diagnostics dumps.</summary>
    public static string RenderFact(GrammarTriples.Record r)
    {
        ArgumentNullException.ThrowIfNull(r);
        var verb = string.IsNullOrEmpty(r.Verb) ? "—" : r.Verb;
        // A fact with no object renders as "∅" and a fact with no verb as "—", so every line keeps
        // its three separated slots.
        var obj = r.Obj?.Surface ?? "∅";
        return $"[{r.Relation}] {r.Subj.Surface} · {verb} · {obj}";
    }
}
