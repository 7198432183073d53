using System.Globalization;
using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Compose.Plan;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Tracing;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Compose;

/// <summary>
/// <para>
/// Objective, engine-computed signals of compose quality — the structural
/// metrics of Council 0031 — extracted here as a reusable library instead of
/// living ad-hoc inside an experiment binary.
/// </para>
/// <para>
/// These are deliberately <b>not</b> a grader: they measure properties of the
/// composed <i>text</i> (that it is grounded in the engine's own substrate,
/// that it does not repeat itself) and of its
/// <i>coverage</i> (how much of what the substrate knows about the subject the
/// text reaches), with no reference to lexical phase or generic fluency. The
/// following sections measure orthogonal changes and are therefore neither a
/// total order nor a substitute for the compose-judge regression path.
/// </para>
/// </summary>
public static class CompositionMetrics
{
    /// <summary>
    /// The composed content as the score sees it: its sentences, then each
    /// metric's value, with no lower rung a percentage can fall to — so a change
    /// that makes a worse composition always reads as a regression, however
    /// large the composition it started from.
    /// </summary>
    public static CompositionScore Score(Context ctx, string subject, IReadOnlyList<string> sentences)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(sentences);

        // Subject words are lower-cased and edge-trimmed by WordsOf, the same form the sentence
        // words take, so the ordinal comparisons below match case-insensitively.
        var subjectWords = new HashSet<string>(WordsOf(subject), StringComparer.Ordinal);
        var fact = GatherFactTokens(ctx, subject, subjectWords);

        int n = sentences.Count;
        int grounded = 0;
        int available = 0, matched = 0;
        var coveredWords = new HashSet<string>(StringComparer.Ordinal);
        var perSentence = new List<HashSet<string>>(n);

        foreach (string s in sentences)
        {
            var novel = new HashSet<string>(StringComparer.Ordinal);
            bool hitsFact = false;
            foreach (string w in WordsOf(s))
            {
                // Non-content words do not count toward available, so OnTopic is matched over
                // content words only; for example 3 fact words, 1 subject word and 2 other content
                // words give 4 / 6 ≈ 0.67.
                if (!IsContentWord(ctx, w)) continue;
                available++;
                // A fact word counts toward grounding, coverage and on-topic at once; coveredWords
                // is a set, so a fact word repeated across sentences raises coverage only once.
                if (fact.Contains(w)) { matched++; coveredWords.Add(w); hitsFact = true; }
                else if (subjectWords.Contains(w)) matched++; // on-topic, (partially) known
                // Subject words are left out of the repetition sets, so two sentences that share
                // only the subject's name do not count as repeating each other.
                if (!subjectWords.Contains(w)) novel.Add(w);
            }
            if (hitsFact) grounded++;
            perSentence.Add(novel);
        }

        // All ratios go through Ratio, so an empty sentence list, an empty fact set or no content
        // words yields 0 rather than NaN; a zero therefore can mean "nothing to measure" as well
        // as "nothing matched".
        return new CompositionScore(
            EmittedSentences: n,
            Grounding: Ratio(grounded, n),
            Repetition: RepetitionRatio(perSentence),
            Coverage: Ratio(coveredWords.Count, fact.Count),
            OnTopic: Ratio(matched, available),
            GroundedSentences: grounded,
            AvailableFacts: fact.Count,
            CoveredFacts: coveredWords.Count);
    }

    /// <summary>
    /// The fraction of the subject's <b>claimed categories</b> that the grounded
    /// category grader confirms, read off the subject's own substrate edges.
    ///
    /// <para>
    /// This is the floor the headline <see cref="Score"/> metrics cannot see. A
    /// category claim of the expedient-hub shape — <c>osprey has a category raptors</c>
    /// — looks perfectly fidelity-perfect under the claim-fidelity default: the
    /// word <c>raptors</c> is still emitted, every other content word is a topic
    /// anchor or absent, so the sentence reads as a true statement while naming
    /// the wrong species / taxon head entirely. Unnamed, that read from harvest
    /// alone was the misleading "83.5% on planet 0032" headline; named, it is the
    /// real metric (<c>lib-category-quality-gate</c>).
    /// </para>
    ///
    /// <para>
    /// Every distinct label isomorphic to <c>is_subsystem</c> among the subject's
    /// own <c>category</c> edges is run through <see cref="CategoryQuality.Score"/>
    /// (no engine-set anchors or coref plumbed — strictly the no-alternation test,
    /// exactly the path the runtime later reproduces against the stored edge). A
    /// category counts as <i>valid</i> when its <see cref="CategoryQuality.CategorySignals.Score"/>
    /// clears <paramref name="threshold"/>. Returns a <see cref="CategoryPrecisionScore"/>.
    /// </para>
    /// </summary>
    public static CategoryPrecisionScore CategoryPrecision(Context ctx, string subject, double threshold = 0.5)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(subject);

        // No engine-set coref / window here: a scoring pass stands on the record's
        // own evidence, exactly the path the runtime trash-bin re-check takes when
        // it re-queries a STORED edge.
        var grader = new CategoryQuality.Context(ctx.Store, ctx.Vocab, ctx.Language, Windowed: null);

        // Scan EVERY head the key resolves to — the entity gets stored under its
        // own id; its plain surface the fallback — so a label retagged by a later
        // statement, recorded under BOTH heads, is still seen once per subject.
        var seen = new Dictionary<string, CategoryQuality.CategorySignals>(StringComparer.Ordinal);

        foreach (string key in ResolveKeys(ctx, subject))
        {
            foreach (Record r in ctx.Store.Query(key))
            {
                if (r.Relation != TripleRelation.IsA || r.Obj is null) continue;
                var sig = CategoryQuality.Score(grader, r);
                // A signal with an empty head cannot be keyed for deduplication, so it is dropped
                // and counts neither as a category nor as valid.
                if (sig.Head.Length == 0) continue;

                // Dedupe by head word, keeping the highest score, so a single label
                // asserted twice does not inflate the count.
                if (!seen.TryGetValue(sig.Head, out var prior) || sig.Score > prior.Score)
                    seen[sig.Head] = sig;
            }
        }

        var categories = seen.Values.ToList();
        // The threshold is inclusive, so a score exactly equal to it counts as valid; with no
        // categories Precision is 0, not 1.
        int valid = categories.Count(c => c.Score >= threshold);
        return new CategoryPrecisionScore(categories.Count, valid, Ratio(valid, categories.Count), categories);
    }

    /// <summary>
    /// <para>
    /// The fraction of the subject's atomic, bounded <b>insight moves</b> that
    /// pass the judge-free mechanism gate — the quality the document's
    /// <i>reasoning</i> carries, rather than merely its fluency.
    /// </para>
    /// <para>
    /// Plans the insight arm exactly as the emitter does (<see cref="InsightWeaveMove"/>
    /// under the subject-side default register), then reads every planned
    /// <see cref="InsightClaim"/>'s own <see cref="InsightClaim.Operands"/> — the
    /// reasoning roles the planner already proved Aristotle-distinct — and
    /// scores each move's every KIND/place-shaped operand with the grounded
    /// category grader (<see cref="CategoryQuality.Score"/>, WSD/coref-free: the
    /// grader's own validated no-alternation path). A move clears its operands
    /// when no kind/place operand attributes to Bucket A (a category that does
    /// not clear the runtime read threshold, the <c>osprey-prairie</c>
    /// species/taxon mismatch) and none to Bucket C (an analogy peer that is a
    /// generic,
    /// sense-ambiguous role noun — the <c>osprey-warbler</c>
    /// terrestrial<i>sauropod</i> fork — detected with the grader's own
    /// existing <c>CommonNoun</c> class read, the same primitive
    /// <see cref="CategoryQuality"/> already conditions on; no new token list).
    /// <c>HumanReview</c> is 0: the held-out split never lands in HumanReview,
    /// so this estimator
    /// turns no human into a labeller — the one fragility its own preamble names
    /// stays clear by construction.
    /// </para>
    /// <para>
    /// The same primitives the move's own site prose hand-rules itself with
    /// (<see cref="InsightWeaveMove"/>'s <b>R1</b> category-quality check, its
    /// <b>R2</b> analogy-peer commonness probe) — here scored and counted, not
    /// re-implemented into new hand-tuned rules.
    /// </para>
    /// </summary>
    public static InsightQualityScore InsightQuality(
        SubstrateSubjectQuery.Context compose, string subject, bool categoryGate = true)
    {
        ArgumentNullException.ThrowIfNull(compose);
        ArgumentNullException.ThrowIfNull(subject);

        // The quality estimator measures the planner's reasoning surface itself,
        // not the default emitter's bounded incidence-class budget. Pin these
        // move-rule toggles on explicitly, without relying on nested experiment
        // runners inheriting shell environment variables.
        var moveCtx = new MoveContext(compose with { CategoryQualityGate = categoryGate }, subject, RegisterProfile.Standard, Tracer.Null());

        var state = new PlanState();
        // A fresh PlanState is used on every call, so the claims scored below are only those this
        // single insight pass planned.
        InsightWeaveMove.Default.Apply(moveCtx, state);

        // The grader's own export path: store + vocab + language + NO window
        // bound — exactly the no-alternation Bucket-A path CategoryQuality's
        // own tests drive a stored edge through.
        var grader = new CategoryQuality.Context(compose.Store, compose.Vocab, compose.Language, Windowed: null);

        var signals = new List<InsightSignals>(state.Claims.Count);
        int a = 0, c = 0, clean = 0;

        foreach (var claim in state.Claims)
        {
            var (bucket, failingOperand, reason) = Attribute(grader, subject, claim);
            // Attribute returns only "A", "C" or null, so the default arm counts exactly the
            // claims that clear every check.
            switch (bucket)
            {
                case "A": a++; break;
                case "C": c++; break;
                default: clean++; break;
            }
            signals.Add(new InsightSignals(claim.Move, claim.Sentence, bucket, failingOperand, reason, claim.Operands));
        }

        // Mechanism buckets never reach HumanReview.
        return new InsightQualityScore(state.Claims.Count, clean, Ratio(clean, state.Claims.Count), a, c, 0, signals);
    }

    /// <summary>
    /// Attributes a move's failure from its <i>own</i>
    /// <see cref="InsightClaim.Operands"/>. A kind/place operand — the reasoning
    /// roles named in the memo's bucket rubric, which must be grader-checked —
    /// that does not clear the grader's kind threshold: Bucket A, reason owned by
    /// that operand's role. An analogy peer that is a generic role (the grader's
    /// own <see cref="OpClass.CommonNoun"/> read): Bucket C.
    /// </summary>
    private static (string? Bucket, string? FailingOperand, string? Reason) Attribute(
        CategoryQuality.Context grader, string subject, InsightClaim claim)
    {
        // Operands are checked in order and the first failure is returned, so a claim reports at
        // most one failing operand and one bucket.
        foreach (var op in claim.Operands)
        {
            // All category-like roles share one rule: a structural-junk signal fails even when its
            // score reaches 0.5, and a score below 0.5 fails on its own.
            if (op.Role is "category" or "sharedKind" or "notCategory")
            {
                var sig = CategoryQuality.Score(grader, op.Surface, false, false, subject);
                if (!CategoryQuality.IsStructuralJunk(sig) && sig.Score >= 0.5) continue;

                // InvariantCulture keeps the reason text stable across machine locales, for
                // example "0.42" instead of "0,42".
                return ("A", op.Surface, $"category \"{op.Surface}\" scores {sig.Score.ToString("0.00", CultureInfo.InvariantCulture)} (< kind threshold)");
            }

            // Present-time place reads the AtLoc surface, not a noun head, so its
            // operand never enters Plan's cleared-operand set. Pin the materialised
            // place operand to the grader's CategoryHead rule directly.
            if (op.Role != "place") continue;
            var kind = CategoryQuality.KindOf(grader, op.Surface);
            // A place operand passes only when its kind is exactly "place"; an unknown kind (null)
            // fails with its own reason.
            if (kind == "place") continue;
            return ("A", op.Surface, kind is null
                ? $"AtLoc target \"{op.Surface}\" is not a confirmed place"
                : $"AtLoc target \"{op.Surface}\" is a {kind}, not a place");
        }

        // The peer pass runs only after every operand cleared the Bucket A checks, so Bucket A
        // always takes precedence over Bucket C.
        foreach (var op in claim.Operands)
        {
            if (op.Role != "peer") continue;
            // A peer missing from the vocabulary cannot be shown to be a common noun, so it is let
            // through rather than failed.
            if (!grader.Vocab.TryGetId(op.Surface.ToLowerInvariant(), out uint peerId)) continue;
            if (grader.Vocab.Class(peerId) != OpClass.CommonNoun) continue;
            return ("C", op.Surface, $"analogy peer \"{op.Surface}\" is a generic role, not a sibling instance");
        }

        return (null, null, null); // clean
    }

    /// <summary>
    /// Per-heading support for a common-document section plan. The score is the
    /// share of heading content words present in its section; <c>Supported</c>
    /// additionally requires at least one matching content word so a heading does
    /// not pass merely because ranking failed or the section is sparse.
    /// </summary>
    public static IReadOnlyList<HeadingFit> HeadingContentFit(
        Context ctx, IReadOnlyList<(string Heading, IReadOnlyList<string> Bullets)> sections)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(sections);

        var fits = new List<HeadingFit>(sections.Count);
        foreach (var (heading, bullets) in sections)
        {
            var headingWords = new HashSet<string>(StringComparer.Ordinal);
            foreach (string w in WordsOf(heading))
                if (IsContentWord(ctx, w)) headingWords.Add(w);

            var sectionWords = new HashSet<string>(StringComparer.Ordinal);
            foreach (string bullet in bullets)
            foreach (string w in WordsOf(bullet))
                if (IsContentWord(ctx, w)) sectionWords.Add(w);

            int matched = 0;
            foreach (string w in headingWords)
                if (sectionWords.Contains(w)) matched++;
            // A heading with no content words has overlap 0 and matched 0, so it is never
            // Supported.
            double overlap = Ratio(matched, headingWords.Count);
            // Supported needs an actual shared content word; for example a heading with 2 content
            // words and 1 found in the bullets has overlap 0.5 and is Supported.
            bool supported = sectionWords.Count > 0 && matched > 0;
            fits.Add(new HeadingFit(heading, overlap, supported));
        }
        return fits;
    }

    /// <summary>
    /// The subject's fact vocabulary: the content words of its edges' verb /
    /// object / modifier surfaces (entity ids resolved to the entity's own head
    /// surface), minus the subject's own words.
    /// </summary>
    private static HashSet<string> GatherFactTokens(Context ctx, string subject, IReadOnlySet<string> subjectWords)
    {
        var fact = new HashSet<string>(StringComparer.Ordinal);
        foreach (string key in ResolveKeys(ctx, subject))
            foreach (Record r in ctx.Store.Query(key))
            {
                AddContentWords(ctx, r.Verb, fact);
                // An edge with no object contributes only its verb and modifier words.
                if (r.Obj is { } o) AddContentWords(ctx, o.Surface, fact);
                AddContentWords(ctx, r.ModifiersJoined, fact);
            }
        // Removing the subject's own words keeps the subject's name from counting as coverage or
        // grounding just because it appears in its own edges.
        foreach (string w in subjectWords) fact.Remove(w);
        return fact;
    }

    private static void AddContentWords(Context ctx, string text, HashSet<string> into)
    {
        foreach (string w in WordsOf(text))
            if (IsContentWord(ctx, w)) into.Add(w);
    }

    /// <summary>
    /// The query keys a subject resolves to: its <c>eN</c> entity id and its
    /// head surface when the head names a proper noun or is not in the vocabulary
    /// (the same keying <c>CategoryQuality.AddEntityKey</c> uses, for the same
    /// reason — a noun-class head is the alias-coref pitfall [doc 167] /round-4 §2.2
    /// exists to avoid).
    /// </summary>
    private static List<string> ResolveKeys(Context ctx, string subject)
    {
        string s = subject.ToLowerInvariant();
        // The whole lower-cased subject is always the first key, so a multi-word subject is
        // queried under its full surface as well as its parts.
        var keys = new List<string> { s };

        AddEntityKey(ctx, s, keys);
        foreach (string w in s.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // A single-word subject already sits in keys, so the split loop skips the repeat.
            if (w == s) continue;
            // A part that is in the vocabulary but not a proper noun is not used as a key; only
            // proper nouns and out-of-vocabulary parts are.
            if (ctx.Vocab.TryGetId(w, out uint id) && ctx.Vocab.Class(id) != OpClass.ProperNoun) continue;
            if (!keys.Contains(w)) keys.Add(w);
            AddEntityKey(ctx, w, keys);
        }
        return keys;
    }

    private static void AddEntityKey(Context ctx, string surface, List<string> keys)
    {
        if (!ctx.Vocab.TryGetId(surface, out uint part)) return;
        var id = ctx.Entities.Resolve(TokenId.From(part));
        if (id is { } e)
        {
            // Entity keys take the form "e" followed by the numeric id, and are added once even
            // when several parts resolve to the same entity.
            string key = $"e{e.Value}";
            if (!keys.Contains(key)) keys.Add(key);
        }
    }

    /// <summary>
    /// Fraction of unordered sentence pairs that repeat each other in meaning-
    /// bearing content (Jaccard ≥ 0.5) — a whole-document metric by
    /// construction. Symmetrised (every unordered pair counted once), so a
    /// document is never better for being more repetitive.
    /// </summary>
    private static double RepetitionRatio(IReadOnlyList<HashSet<string>> perSentence)
    {
        int pairs = 0, hits = 0;
        // Every unordered pair is counted once, so n sentences give n(n-1)/2 pairs; one or zero
        // sentences give 0 pairs and a repetition of 0.
        for (int i = 0; i < perSentence.Count; i++)
            for (int j = i + 1; j < perSentence.Count; j++)
            {
                pairs++;
                // The bound is inclusive: sets {a,b} and {b,c} share 1 of 3 words (0.33) and do
                // not count, while {a,b} and {a,b,c} give 2 / 3 and do.
                if (Jaccard(perSentence[i], perSentence[j]) >= 0.5) hits++;
            }
        return Ratio(hits, pairs);
    }

    private static double Jaccard(IReadOnlySet<string> a, IReadOnlySet<string> b)
    {
        // Two empty sets score 0, not 1, so sentences carrying only subject or filler words never
        // count as repeats.
        if (a.Count == 0 && b.Count == 0) return 0;
        int inter = 0;
        foreach (string w in a) if (b.Contains(w)) inter++;
        int union = a.Count + b.Count - inter;
        return union == 0 ? 0 : (double)inter / union;
    }

    /// <summary>
    /// Content words, not words: topic-anchor stopwords are the substrate's own
    /// generic filler (articles / be / have / go / take / do / make / get)
    /// [Focus-2026-05-05-G4], and a surface of a non-content class carries no
    /// fact — so neither may count as either coverage (the expectation) or
    /// grounding (the measure).
    /// </summary>
    private static bool IsContentWord(Context ctx, string lower)
    {
        if (lower.Length == 0) return false;
        if (ctx.Language.IsTopicAnchorStopword(lower)) return false;
        // A word not in the vocabulary counts as content, so unknown terms count toward grounding,
        // coverage and on-topic rather than being ignored.
        return !ctx.Vocab.TryGetId(lower, out uint id) || IsContentClass(ctx.Vocab.Class(id));
    }

    private static bool IsContentClass(OpClass cls) => cls is
        >= OpClass.CommonNoun and <= OpClass.Adverb or OpClass.CommonNoun;

    private static List<string> WordsOf(string text) =>
        text.Split([' ', '\t', '\n', '\r', '|'], StringSplitOptions.RemoveEmptyEntries)
            .Select(w => TrimEdges(w).ToLowerInvariant())
            .Where(w => w.Length > 0)
            .ToList();

    private static string TrimEdges(string s)
    {
        int start = 0, end = s.Length;
        while (start < end && !char.IsLetterOrDigit(s[start])) start++;
        while (end > start && !char.IsLetterOrDigit(s[end - 1])) end--;
        return s[start..end];
    }

    private static double Ratio(int part, int whole) => whole == 0 ? 0 : (double)part / whole;

    /// <summary>Enough of the engine to query and to grade: the subject's own edges, WSD/coref plumbed.</summary>
    public sealed record Context(Store Store, Vocab.Vocab Vocab, EntityStore Entities, ILanguage Language);

    /// <summary>
    /// The composed text's structural signals, no lower clamp:
    /// <list type="bullet">
    ///   <item><description><b>Grounding</b> — fraction of emitted sentences that state something the subject's substrate actually contains.</description></item>
    ///   <item><description><b>Repetition</b> — fraction of unordered sentence pairs that repeat each other in content, in either direction.</description></item>
    ///   <item><description><b>Coverage</b> — fraction of the subject's known fact vocabulary the document actually reaches.</description></item>
    ///   <item><description><b>OnTopic</b> — fraction of content-bearing words that do not introduce a third, unrelated vocabulary. Not folded into the whole-document percentage, for a reason earned the hard way [Focus-250].</description></item>
    /// </list>
    /// </summary>
    public sealed record CompositionScore(int EmittedSentences, double Grounding, double Repetition, double Coverage, double OnTopic, int GroundedSentences, int AvailableFacts, int CoveredFacts);

    /// <summary>
    /// <paramref name="Precision"/> is the share of <paramref name="Categories"/>
    /// the grader would <i>trust</i> (<see cref="CategoryQuality.CategorySignals.Score"/>
    /// at or above the caller's threshold) — the judge-free, substrate-read
    /// stand-in for the judge-graded per-claim label the move's own docs name as
    /// the thing this metric should eventually share with `insight-recall-judge.sh`.
    /// </summary>
    public sealed record CategoryPrecisionScore(int CategoryCount, int ValidCount, double Precision, IReadOnlyList<CategoryQuality.CategorySignals> Categories);

    /// <summary>
    /// One scored insight move: <paramref name="Sentence"/> as planned,
    /// <paramref name="Bucket"/> "A"/"C" when its own operand set fails the
    /// mechanism gate (<see cref="FailingOperand"/> is that operand's surface,
    /// Reason its signal summary), both null when the move clears its own
    /// operands. <see cref="Operands"/> is the move's own reasoning-role set,
    /// carried as evidence.
    /// </summary>
    public sealed record InsightSignals(string Move, string Sentence, string? Bucket, string? FailingOperand, string? Reason, IReadOnlyList<InsightOperand> Operands);

    /// <summary>
    /// <see cref="Precision"/> is <see cref="CleanCount"/> / <see cref="InsightCount"/> —
    /// the judge-free estimator. <see cref="BucketA"/>/<see cref="BucketC"/> are
    /// this run's own scored failure split; <see cref="HumanReview"/> is always 0
    /// by construction (no silent default: every scored move lands in a
    /// mechanism Bucket or clears the gate outright).
    /// </summary>
    public sealed record InsightQualityScore(int InsightCount, int CleanCount, double Precision, int BucketA, int BucketC, int HumanReview, IReadOnlyList<InsightSignals> Insights);
    public sealed record HeadingFit(string Heading, double Overlap, bool Supported);
}
