/*
 * Turns article text and research Markdown into stored articles, token n-gram graphs, vocabulary
 * compounds, fact triples, quantities and fact strengths. IngestArticle is the core: it
 * quality-gates the text, resolves each kept sentence to token ids while mining capitalised
 * compounds, picks a lead sentence, stores the Article under an id hashed from the source, and
 * inserts is_a triples built from lexical frames. IngestResearchMarkdown declines unreadable
 * structure, extracts tables and cleans the markup before calling IngestPreparedResearchMarkdown.
 * That method calls IngestArticle first and then reads the stored article back by id. It re-walks
 * the sentences for deception signatures and quantities, extracts, consolidates and checks
 * triples, records and reinforces them, and finally folds the article into the oracle and
 * co-occurrence stores. The Vocab and CompoundStore are shared and mutated throughout, so later
 * steps see the words and compounds interned by earlier ones.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Brabevex.Engine.Grammar;
using Brabevex.Engine.Grammar.Induction;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason;
using Brabevex.Engine.Reason.Quantities;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;
using GrammarTriples = Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Ingest;

public static class ArticleIngester
{
    /// <summary>
    /// Counted in kept sentences (sentencesStored), not raw split sentences, so a rejected sentence
    /// does not use up a slot of the window.
    /// </summary>
    public const int LeadSearchWindow = 30;
    public const int LeadCentroidSentences = 6;

    /// <summary>
    /// Passed as the internal-conflict set for table facts, so no table edge is ever discounted as
    /// internally inconsistent.
    /// </summary>
    private static readonly IReadOnlySet<string> EmptyStringSet = new HashSet<string>();

    /// <summary>
    /// The subset of stores IngestArticle reads and writes; ResearchContext.AsArticleContext builds
    /// one over its own instances so both paths mutate the same stores.
    /// </summary>
    public sealed record Context(
        Vocab.Vocab Vocab,
        CompoundStore Compounds,
        ArticleStore Articles,
        TripleAttrStore Triples,
        ILanguage Language);

    /// <summary>
    /// One extracted sentence: its index, its text and the triples drawn from it; this is the
    /// element type ExtractPerSentence returns.
    /// </summary>
    public sealed record SentenceTriples(int Index, string Sentence, IReadOnlyList<Triple> Triples);

    /// <summary>
    /// Returns Rejected when the quality check rejects the text, otherwise Ingested carrying the
    /// article id, the number of kept sentences and the quality score.
    /// </summary>
    public static IngestOutcome IngestArticle(Context ctx, string source, string subjectSurface, string text)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(subjectSurface);
        ArgumentNullException.ThrowIfNull(text);

        // Runs before any vocabulary or store is touched, so rejected text leaves every store
        // unchanged.
        var (quality, rejection) = Quality.AssessWithLanguage(text, source, ctx.Language);
        if (rejection is not null) return new IngestOutcome.Rejected(rejection);

        // The id depends only on the source string passed in, not on the text, so re-ingesting the
        // same source lands on the same id.
        var id = IngestHelpers.Fnv1a32(source);
        // First resolution uses an empty graph: every unigram count is zero, so the
        // compound-preference loop in ResolveSubjectId cannot pick anything here. This id exists
        // so IsLeadCandidate has a subject to match inside the sentence loop.
        var subjectId = ResolveSubjectId(ctx, subjectSurface, new ArticleGraph());

        var graph = new ArticleGraph();
        var leadIds = new List<TokenId>();          // best lead candidate
        var firstIds = new List<TokenId>();          // fallback: first sentence

        // Lead detection compares token surfaces against these strings, so they must match the
        // lowercase vocabulary keys produced by ResolveTokenStream.
        var copulaSurfaces = ctx.Language.CopulaVerbs;

        // Frame-routed fact triples on the open article path: each recognised
        // lexical frame emits one triple.
        var collectedFrames = new List<Frames.Frame>();

        int sentencesStored = 0;
        // Order inside the loop matters: MineProperNounCompounds registers new compounds before
        // ResolveTokenStream looks spans up, so a name first seen in this sentence is already
        // collapsed to one token here.
        foreach (var sent in ctx.Language.SplitSentences(text))
        {
            // Sentences not judged Keep contribute nothing: no graph counts, no frames, no lead
            // candidacy and no increment of sentencesStored.
            if (Quality.AssessSentence(sent, ctx.Language, ctx.Vocab) is not SentenceVerdict.Keep) continue;

            var words = ctx.Language.SplitWords(sent);
            MineProperNounCompounds(ctx, words);
            var ids = ResolveTokenStream(ctx, words);
            // Feeds the temporary graph that both the second subject resolution and the stored
            // article use.
            graph.AddSentence(ids.ToArray());

            // Keeps a copy of the first kept sentence that resolved to at least one token; later
            // sentences never replace it.
            if (firstIds.Count == 0 && ids.Count > 0) firstIds = new List<TokenId>(ids);
            // Among candidates inside the window, the longest token list wins and ties keep the
            // earlier sentence because the comparison is strict. For example, candidates of 9 and
            // 12 tokens leave the 12-token one as lead.
            if (sentencesStored < LeadSearchWindow && IsLeadCandidate(ids, subjectId, copulaSurfaces, ctx.Vocab))
            {
                if (ids.Count > leadIds.Count) leadIds = new List<TokenId>(ids);
            }
            // Incremented even for sentences that resolved to no tokens, so the count equals kept
            // sentences rather than non-empty ones.
            sentencesStored++;

            // Frames come from every kept sentence, whether or not it was a lead candidate, and
            // are held back until the article is stored.
            foreach (var f in Frames.ExtractFrames(words, ctx.Language))
                collectedFrames.Add(f);
        }

        // When no candidate qualified the first sentence stands in; with no kept sentence at all
        // both lists are empty and LeadTokens is empty.
        if (leadIds.Count == 0) leadIds = firstIds;
        // Re-assert the subject from ALL accumulated sentences. When the
        // first lead-candidate an article offers is an "X is also Y"
        // enumeration ("Stoicism is also a value system", "Stoicism is a
        // rejection"), the stronger enumeration bigram can outweigh the
        // subject's own unigram. The repeated subject is what we latch onto,
        // so resolve it from the graph.
        subjectId = ResolveSubjectId(ctx, subjectSurface, graph);

        // The lead was chosen against the first subject id; the re-resolved id is only what gets
        // stored as Subject, and the lead is not re-selected with it.
        var art = new Article
        {
            Id = id,
            Source = source,
            Subject = subjectId,
            Quality = quality,
            LeadTokens = leadIds,
            SentenceCount = sentencesStored,
            Origin = new SourceTag(SourceKindInfer.FromUrl(source).PrivacyClass(), source),
        };
        // The counts are copied into the graph the new Article already holds, leaving the
        // temporary graph separate.
        CopyGraphInto(graph, art.Graph);
        // Removing first means an article already stored under this id is replaced by this one
        // instead of sitting beside it.
        ctx.Articles.Remove(id);
        ctx.Articles.Add(art);

        // Frame-driven fact triples. Subject and object are the resolved
        // surfaces from the frame's two halves.
        var frameRelation = TokenId.From(ctx.Vocab.Intern("is_a"), 0);
        foreach (var f in collectedFrames)
        {
            // A side resolves to null when it is several words and not a known compound; that
            // frame then yields no triple. For example, a frame value of three loose words not in
            // the compound store is dropped.
            var subjId = ResolveSurfaceForTriple(ctx, f.SubjectSurface);
            var objId  = ResolveSurfaceForTriple(ctx, f.ValueSurface);
            if (subjId is { } s && objId is { } o)
                ctx.Triples.Insert(s, frameRelation, o);
        }

        return new IngestOutcome.Ingested(id, sentencesStored, quality);
    }

    /// <summary>
    /// Stores for ingesting a research-derived Markdown source. The pipeline:
    ///
    /// <list type="bullet">
    ///   <item><description>Optional: cache the cleaned sentences for replay / audit.</description></item>
    ///   <item><description>Ingest the text as an article (quality, n-gram graph, frame triples).</description></item>
    ///   <item><description>Per kept sentence: motivated-reasoning signature scan and quantity extraction.</description></item>
    ///   <item><description>Sentence extraction with the selected backend, plus lead life-range and
    ///     definitional-location triples.</description></item>
    ///   <item><description>Subject consolidation, conditional rendering, generalization level and
    ///     internal-consistency check; facts recorded with their source and reinforced.</description></item>
    ///   <item><description>Structured table facts and their quantities.</description></item>
    ///   <item><description>N-gram oracle fold, windowed co-occurrence and optional induced features.</description></item>
    /// </list>
    /// </summary>
    public sealed record ResearchContext(
        Vocab.Vocab Vocab,
        CompoundStore Compounds,
        EntityStore Entities,
        ArticleStore Articles,
        GrammarTriples.Store GrammarTriples,
        TripleAttrStore Triples,
        NgramOracle NgramOracle,
        ILanguage Language,
        SeenSources? SeenSources = null,
        FactStrengthStore? FactStrengths = null,
        QuantityStore? Quantities = null,
        MindChangeLog? MindChanges = null,
        WindowedCooccurrence? Windowed = null,
        string? CacheRoot = null,
        bool PersistCache = true,
        /// <summary>
        /// Receiver for the grammar induced from this intake's own dependency
        /// parses; null ⇒ the parses are not collected.
        /// </summary>
        Action<InducedConstituentGrammar>? OnConstituentGrammar = null,
        /// <summary>
        /// When true and a <see cref="WindowedCooccurrence"/> is present, each
        /// ingested <see cref="Article"/> stamps the induced kinds, roles and
        /// verb roles over the windowed contexts. Off by default.
        /// </summary>
        bool InduceFeatures = false)
    {
        /// <summary>
        /// Both paths share Vocab, Compounds, Articles and Triples, so what IngestArticle interns
        /// and stores is what the research steps later read.
        /// </summary>
        internal ArticleIngester.Context AsArticleContext()
            => new(Vocab, Compounds, Articles, Triples, Language);
    }

    /// <summary>
    /// Research-source entry point: declines content with an unrecognisable
    /// structure, extracts the source's tables, cleans the Markdown for its
    /// source kind and hands off to <see cref="IngestPreparedResearchMarkdown"/>.
    /// </summary>
    public static IngestOutcome IngestResearchMarkdown(
        ResearchContext ctx, string markdown, string sourceUrl,
        string subjectSurface, Source source,
        ExtractionBackend backend = ExtractionBackend.Dependency)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(markdown);
        ArgumentNullException.ThrowIfNull(sourceUrl);
        ArgumentNullException.ThrowIfNull(subjectSurface);
        ArgumentNullException.ThrowIfNull(source);

        // DECLINE-TO-INVENT gate: a source with a structure marker but no
        // recognisable structure (binary container, unknown envelope) is
        // refused outright rather than being column-sprayed into
        // hallucinated table facts.
        if (StructureIntake.MustDecline(markdown)
            && markdown.AsSpan().Trim().Length > 0)
        {
            // Reached only for content that is not blank; whitespace-only input falls through to
            // cleaning and is then judged by the quality check inside IngestArticle.
            return new IngestOutcome.Rejected(new RejectReason.UnsupportedFormat(
                IngestContentFormat.Unknown,
                "unrecognized or binary content; refuse inventing structure"));
        }

        // Structure factoring: extract the source's columnar tables once,
        // before cleaning.
        var structuredTables = TableStructure.Extract(markdown);

        // Strip markup for the source kind before the per-sentence
        // quality-keep pass.
        var mdClean = Substrate.MarkdownClean.CleanFor(
            source.Kind, markdown);

        // The tables taken from the raw Markdown are handed on, so the prepared path uses them
        // instead of extracting again from the cleaned text.
        return IngestPreparedResearchMarkdown(
            ctx, mdClean, sourceUrl, subjectSurface, source, backend,
            preExtractedTables: structuredTables);
    }

    /// <summary>
    /// Entry point for ALREADY-cleaned Markdown (the caller has done the
    /// per-channel cleanup). The selected extraction backend yields the
    /// per-sentence triples.
    /// </summary>
    public static IngestOutcome IngestPreparedResearchMarkdown(
        ResearchContext ctx, string cleanedMarkdown, string sourceUrl,
        string subjectSurface, Source source,
        ExtractionBackend backend = ExtractionBackend.Dependency,
        IReadOnlyList<TableStructure.TableBlock>? preExtractedTables = null)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(cleanedMarkdown);
        ArgumentNullException.ThrowIfNull(sourceUrl);
        ArgumentNullException.ThrowIfNull(subjectSurface);
        ArgumentNullException.ThrowIfNull(source);

        // Callers whose source IS one structured table pass the table they
        // already hold; otherwise the tables are extracted here.
        var structuredTables = preExtractedTables
                               ?? TableStructure.Extract(cleanedMarkdown);

        // An empty URL, or one containing the fixed proxy host marker, is replaced by a canonical
        // URL built from the source kind and subject. For example, an empty sourceUrl with a
        // subject of "Alpha" gives whatever CanonicalSourceUrl builds from those two values.
        string? canonical = null;
        if (sourceUrl.Contains("research-proxy.example", StringComparison.Ordinal)
            || string.IsNullOrEmpty(sourceUrl))
        {
            canonical = IngestHelpers.CanonicalSourceUrl(source.Kind, subjectSurface);
        }
        // The effective URL is used from here on: it is the article source (and so the id), the
        // cache key, the seen-sources key, the origin tag and the quantity attribution.
        string effectiveUrl = canonical ?? sourceUrl;

        // If caching is on, dump the cleaned sentences to disk for
        // reproducible replay / external inspection. Failure to write
        // doesn't break ingest.
        var cacheKey = effectiveUrl;

        // The cache is written before IngestArticle runs its quality check, so text that is later
        // rejected is still cached. Any exception from splitting or writing is swallowed.
        if (ctx.PersistCache)
        {
            try
            {
                var agg = ctx.Language.SplitSentences(cleanedMarkdown);
                IngestHelpers.WriteResearchCache(cacheKey, agg, source.FetchedAt, ctx.CacheRoot);
            }
            catch (Exception) { /* cache failure is non-fatal */ }
        }

        // Route the structured intake through the same ingest primitive used everywhere else.
        var artCtx = ctx.AsArticleContext();
        // Any non-Ingested outcome, such as a quality rejection, is returned as is, with no
        // research-specific facts recorded.
        var outcome = IngestArticle(artCtx, effectiveUrl, subjectSurface, cleanedMarkdown);
        if (outcome is not IngestOutcome.Ingested ing) return outcome;
        var id = ing.Id;
        // Recorded only for accepted articles, keyed by effective URL with a 64-bit hash of the
        // cleaned text.
        ctx.SeenSources?.RecordIfNew(effectiveUrl, IngestHelpers.Fnv1a64(cleanedMarkdown));

        // Tag the article with its source-kind privacy class.
        var article = ctx.Articles.Get(id);
        // Overwrites the origin IngestArticle set from the URL-inferred kind with the privacy
        // class of the explicitly given source kind.
        if (article is not null)
        {
            article.Origin = new SourceTag(source.Kind.PrivacyClass(), effectiveUrl);
        }

        // Counts sentences that pass both the quality check and the read-only token lookup. It
        // numbers the deceptive-sentence indices, sets the base sentence index for table triples
        // and is reported as the extracted sentence total.
        int extractedSentenceIdx = 0;
        int grammarSentencesDropped = 0;
        int grammarFramesDropped = 0;
        var fanOutDrops = new Dictionary<DefectKind, int>();
        var clarityGapRecorder = new Brabevex.Engine.Grammar.ClarityGapStore();
        // Allocated only when a quantity store exists; otherwise the null-conditional call below
        // skips extraction altogether.
        var firedQuantities = ctx.Quantities is not null
            ? new List<Quantity>()
            : null;
        var deceptiveSentenceIndices = new HashSet<int>();

        // Applies the same sentence verdict as IngestArticle, so the kept sentences are the same.
        // By now IngestArticle has interned their words and compounds.
        foreach (var sent in ctx.Language.SplitSentences(cleanedMarkdown))
        {
            if (Quality.AssessSentence(sent, ctx.Language, ctx.Vocab) is not SentenceVerdict.Keep) continue;

            // Drop sentences the read-only tokenizer cannot resolve against
            // the current vocabulary.
            var words = ctx.Language.SplitWords(sent);
            // A null lookup marks the sentence unresolvable; it is counted as dropped and gets no
            // index, so later sentences are numbered without gaps.
            if (ReadOnlyTokenizer.LookupReadOnly(words, ctx.Vocab, ctx.Compounds) is null)
            {
                grammarSentencesDropped++;
                continue;
            }

            // Motivated-reasoning front-end: record the sentence index. Flagged
            // sentences still contribute facts; they are reinforced at reduced
            // weight.
            var signatures = DeceptionSignatures.Scan(sent, ctx.Language);
            // The index is taken before the increment, so numbering is zero-based: a flagged third
            // surviving sentence records index 2. Flagged sentences keep going through quantity
            // extraction and later extraction.
            if (signatures.Count > 0) deceptiveSentenceIndices.Add(extractedSentenceIdx);
            extractedSentenceIdx++;

            firedQuantities?.AddRange(QuantityExtractor.Extract(ctx.Language, sent));
        }

        var quantityStore = ctx.Quantities;
        // Every sentence quantity is filed under the article subject surface rather than under any
        // per-sentence subject, with the source kind's reliability attached.
        if (quantityStore is not null && firedQuantities is { Count: > 0 })
        {
            var reliability = source.Kind.Reliability();
            foreach (var quantity in firedQuantities)
            {
                var dimension = quantity.Dimension;
                quantityStore.Add(subjectSurface, new QuantityStore.Entry(
                    dimension.Length, dimension.Time, dimension.Mass,
                    quantity.Value, quantity.Unit, quantity.SiValue,
                    effectiveUrl, reliability, extractedSentenceIdx));
            }
        }

        int grammarTriplesEmitted = 0;
        int grammarSentencesWithoutFacts = 0;
        int consistencyFindings = 0;
        var deceptiveCount = deceptiveSentenceIndices.Count;

        // With no surviving sentence the backend is not run, and the emitted and without-facts
        // counts stay zero apart from table facts.
        if (extractedSentenceIdx > 0)
        {
            // Parses are collected only when someone listens for the induced grammar; the backend
            // fills this list through the request.
            var parses = ctx.OnConstituentGrammar is not null
                ? new List<Grammar.DependencyParser.DependencyParse>()
                : null;
            // The whole cleaned text goes to the backend, which splits it itself, with no drop log
            // and with preposition and temporal typing on. The per-sentence results are flattened
            // into one triple list.
            IReadOnlyList<Triple> triples = SentenceExtraction
                .Extract(new ExtractionRequest(
                    cleanedMarkdown, ctx.Vocab, ctx.Compounds, ctx.Entities,
                    ctx.NgramOracle, ctx.Language, subjectSurface,
                    null, true, true, parses, false), backend)
                .SelectMany(s => s.Triples)
                .ToList();

            // Grammar is induced only when the backend produced at least one parse, and it goes
            // straight to the callback.
            if (parses is { Count: > 0 })
            {
                ctx.OnConstituentGrammar?.Invoke(
                    DependencyConstituentInducer.Induce(parses, null));
            }

            // Life-range facts are appended after the backend triples, so they go through the same
            // filtering, consolidation and recording. A new list is built rather than adding to
            // the backend's list.
            var lifeRange = LeadLifeRangeTriples(ctx.Language, cleanedMarkdown, subjectSurface);
            if (lifeRange.Count > 0)
            {
                var withLifeRange = new List<Triple>(triples.Count + lifeRange.Count);
                withLifeRange.AddRange(triples);
                withLifeRange.AddRange(lifeRange);
                triples = withLifeRange;
            }

            // Lead location facts are appended the same way; like the life-range facts they carry
            // sentence index 0.
            var leadLocations = LeadDefinitionalLocationTriples(ctx.Language, cleanedMarkdown, subjectSurface);
            if (leadLocations.Count > 0)
            {
                var withLocations = new List<Triple>(triples.Count + leadLocations.Count);
                withLocations.AddRange(triples);
                withLocations.AddRange(leadLocations);
                triples = withLocations;
            }

            // Counted before filtering, so this includes triples that the loop below drops.
            grammarTriplesEmitted = triples.Count;

            var subjNorm = FoldName(subjectSurface);
            var subjTokens = subjNorm.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A single-token subject has no surname. For example, "alpha beta" gives the surname
            // "beta", while "alpha" gives null.
            string? subjSurname = subjTokens.Length <= 1 ? null : subjTokens[^1];
            // The bare surname only folds onto the subject when no other
            // multi-token name in this source shares it.
            bool surnameAmbiguous = subjSurname is not null && triples.Any(t =>
            {
                // For subject "alpha beta", a triple subject "gamma beta" makes the surname
                // ambiguous. "alpha beta" itself and a bare "beta" do not, because the first
                // equals the subject tokens and the second is a single token.
                var tokens = FoldName(t.Subject.Surface).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                return tokens.Length > 1
                    && tokens[^1] == subjSurname
                    && !tokens.AsSpan().SequenceEqual(subjTokens);
            });
            // Computed over all triples before filtering, so is-a facts that the filter later
            // drops still shape which epithets fold onto the subject.
            var epithetHeads = EpithetTypeHeads(triples, subjNorm);

            // Conditional subordinate clauses become the retract condition of
            // the main-clause facts in the same sentence.
            var conditions = new Dictionary<int, string>();
            // Only the first conditional clause in each sentence becomes that sentence's
            // condition, because ContainsKey blocks later ones.
            foreach (var t in triples)
            {
                var introducer = t.SubordIntroducer;
                if (introducer is not null
                    && ctx.Language.ClassifySubordinator(introducer) == SubordKind.Conditional
                    && !conditions.ContainsKey(t.SentenceIndex))
                {
                    conditions[t.SentenceIndex] = RenderCondition(introducer, t);
                }
            }

            // Conditional clauses are dropped here since they survive only as conditions. Gerund
            // objects of Has, DidIntrans and Causes are dropped, and so are is-a objects that are
            // not categories.
            var sentencesWithFacts = new HashSet<int>();
            var kept = new List<Triple>();
            foreach (var t in triples)
            {
                var introducer = t.SubordIntroducer;
                if (introducer is not null
                    && ctx.Language.ClassifySubordinator(introducer) == SubordKind.Conditional)
                    continue;
                if (t.Relation is TripleRelation.Has or TripleRelation.DidIntrans or TripleRelation.Causes
                    && RecordQuality.IsGerundObject(t.Object?.Surface, ctx.Language))
                    continue;
                if (t.Relation == TripleRelation.IsA && IsNonCategoryIsaObject(t.Object, ctx.Vocab, ctx.Language))
                    continue;

                // Added only after the filters pass, so a sentence whose every triple was dropped
                // counts as a sentence without facts.
                sentencesWithFacts.Add(t.SentenceIndex);
                // Rewrites variant renderings of the subject to the canonical surface before the
                // level is classified, so the classifier sees the canonical name.
                var consolidated = ConsolidateSubject(
                    t, subjectSurface, subjNorm, subjSurname, surnameAmbiguous,
                    epithetHeads, subjTokens, ctx.Language);
                // Main-clause triples (no introducer) inherit their sentence's condition; triples
                // with a non-conditional introducer keep their own RetractCondition. For example,
                // a main clause in sentence 4 where conditions[4] is "if water freezes" gets that
                // text as its retract condition.
                consolidated = consolidated with
                {
                    Level = consolidated.SubjectUniversal
                        ? GeneralizationLevel.Universal
                        : GeneralizationClassifier.Of(ctx.Language, ctx.Vocab, consolidated.Subject.Surface),
                    RetractCondition = consolidated.SubordIntroducer is null
                        && conditions.TryGetValue(consolidated.SentenceIndex, out var condition)
                            ? condition
                            : consolidated.RetractCondition,
                };
                kept.Add(consolidated);
            }

            // Runs after consolidation so is-a definitions are matched against the already
            // canonical subject.
            kept = PromoteDefinitionalLocations(kept, subjectSurface, subjNorm, ctx.Language);
            // The findings feed two places: their count goes to the stats, and their implicated
            // edge keys make ReinforceFact discount those facts.
            var findings = InternalConsistency.Check(kept, ctx.Language);
            consistencyFindings = findings.Count;
            var implicated = InternalConsistency.ImplicatedEdges(findings);
            // Each fact is recorded with its source before it is reinforced; the deception flag is
            // looked up by the triple's SentenceIndex.
            foreach (var t in kept)
            {
                ctx.GrammarTriples.RecordFactWithSource(t, id, source);
                ReinforceFact(ctx, t, source, id, implicated,
                    deceptiveSentenceIndices.Contains(t.SentenceIndex));
            }

            // For example, 10 surviving sentences with facts in 7 distinct sentence indices give 3
            // sentences without facts.
            grammarSentencesWithoutFacts = extractedSentenceIdx - sentencesWithFacts.Count;
        }

        // Table triples skip subject consolidation, the conditional filter and the consistency
        // check. Their sentence index base is the count of extracted sentences, and they add to
        // the emitted count.
        if (structuredTables.Count > 0)
        {
            var tableTriples = TableStructure.ToTriples(structuredTables, extractedSentenceIdx, ctx.Vocab);
            grammarTriplesEmitted += tableTriples.Count;
            foreach (var t in tableTriples)
            {
                ctx.GrammarTriples.RecordFactWithSource(t, id, source);
                // Table facts are never discounted for internal conflict or deception; only a
                // contradiction with a held fact lowers their weight.
                ReinforceFact(ctx, t, source, id, EmptyStringSet, deceptionFlagged: false);
            }

            // Quantities are parsed from each table object's surface and filed under that triple's
            // own subject, not under the article subject.
            var tableQuantities = ctx.Quantities;
            if (tableQuantities is not null && tableTriples.Count > 0)
            {
                var reliability = source.Kind.Reliability();
                foreach (var t in tableTriples)
                {
                    if (t.Object is null) continue;
                    var objectSurface = t.Object.Surface;
                    if (objectSurface.Length == 0) continue;
                    foreach (var quantity in QuantityExtractor.Extract(ctx.Language, objectSurface))
                    {
                        var dimension = quantity.Dimension;
                        tableQuantities.Add(t.Subject.Surface, new QuantityStore.Entry(
                            dimension.Length, dimension.Time, dimension.Mass,
                            quantity.Value, quantity.Unit, quantity.SiValue,
                            effectiveUrl, reliability, extractedSentenceIdx));
                    }
                }
            }
        }

        // The article is read back from the store by id. Feature induction reads the grammar
        // triples recorded above, so it has to come after them.
        var stored = ctx.Articles.Get(id);
        if (stored is not null)
        {
            ctx.NgramOracle.Fold(stored);
            ctx.Windowed?.Accumulate(stored);
            if (ctx.InduceFeatures && ctx.Windowed is { } windowed)
            {
                var typerContext = new EntityTyper.Context(windowed, ctx.GrammarTriples, ctx.Vocab, ctx.Language);
                FeatureInducer.StampInducedKinds(typerContext);
                FeatureInducer.StampInducedRoles(typerContext);
                FeatureInducer.StampInducedVerbRoles(typerContext);
            }
        }

        // Keeps the id, sentence count and quality from IngestArticle and adds the extraction
        // statistics.
        return ing with
        {
            Extraction = new ExtractionStats(
                extractedSentenceIdx,
                grammarSentencesDropped,
                grammarFramesDropped,
                grammarTriplesEmitted,
                grammarSentencesWithoutFacts,
                fanOutDrops,
                clarityGapRecorder.Count,
                consistencyFindings,
                deceptiveCount),
        };
    }

    /// <summary>
    /// Reinforces a recorded fact in the fact-strength store. Facts that
    /// contradict a firmly-held fact, are implicated in an internal
    /// inconsistency or come from a flagged sentence enter at reduced weight;
    /// functional-slot predicates retract competing values. Revisions are
    /// logged as mind changes.
    /// </summary>
    private static void ReinforceFact(
        ResearchContext ctx, Triple triple, Source source, uint articleId,
        IReadOnlySet<string> internallyConflicted, bool deceptionFlagged)
    {
        var strengths = ctx.FactStrengths;
        // With no fact-strength store nothing is reinforced and no mind change is logged, even
        // when contradictions or retractions would otherwise apply.
        if (strengths is null) return;

        var subjectClass = SubjectClassOf(ctx.Vocab, triple.Subject.Surface);
        var factClass = FactClassifier.Classify(source.Kind, triple.Relation, subjectClass, triple.Verb, ctx.Language);
        // The lowercased subject is only used to build the functional-slot prefix further down.
        var subjectKey = triple.Subject.Surface.ToLowerInvariant();
        // The same key format appears in the internal-conflict set, so Contains on it decides
        // whether the consistency check implicated this fact.
        var edgeKey = GrammarTriples.FactEdgeKey.Of(ctx.Language, triple.Subject.Surface, triple.Relation, triple.Object?.Surface);
        var verdict = PlausibilityGate.Check(strengths, ctx.GrammarTriples, ctx.Language, triple, source.FetchedAt);
        bool contradictsHeld = verdict.Kind == Plausibility.ContradictsHeldFact;
        // Any one reason is enough to discount: contradicting a held fact, being implicated in an
        // internal inconsistency, or coming from a flagged sentence.
        bool discounted = contradictsHeld || internallyConflicted.Contains(edgeKey) || deceptionFlagged;
        // Falls back to an article witness when the source has no URL: article id 42 gives
        // "art:42".
        var witness = string.IsNullOrWhiteSpace(source.Url)
            ? "art:" + articleId.ToString(CultureInfo.InvariantCulture)
            : source.Url;
        // Discounted facts enter at weight 0.25 and all others at 1, together with their
        // generalization level and retract condition.
        strengths.Reinforce(edgeKey, factClass, source.FetchedAt, discounted ? 0.25 : 1d, witness,
            triple.Level, triple.RetractCondition);

        // A contradicting challenger is logged with the existing fact as winner, and the early
        // return keeps it from retracting any value in its functional slot.
        if (contradictsHeld)
        {
            ctx.MindChanges?.Append(new MindChange(
                triple.Subject.Surface, triple.Verb, EdgeObject(verdict.HeldEdge), triple.Object?.Surface,
                null, source, Winner.Existing,
                string.Format(CultureInfo.InvariantCulture,
                    "held under scrutiny: contradicts firmly-held {0} (strength {1:F1}); uncorroborated challenger enters at weight {2:F2}",
                    verdict.HeldEdge, verdict.HeldStrength, 0.25),
                source.FetchedAt));
            return;
        }

        var cue = FunctionalContradiction.PredicateCue(triple);
        // Only predicates the language marks as functional for this cue hold a single value per
        // subject; all other facts stop here.
        if (!ctx.Language.IsFunctionalPredicate(triple.Relation, cue)) return;

        // Built from the lowercased subject, the relation name and a trailing bar;
        // ResolveAndRetract receives it together with the cue.
        var slotPrefix = subjectKey + "|" + triple.Relation.ToString() + "|";
        var retracted = FunctionalContradiction.ResolveAndRetract(
            strengths, ctx.GrammarTriples, slotPrefix, cue, ctx.Language, source.FetchedAt);
        var log = ctx.MindChanges;
        if (log is null) return;
        // If the retracted edge is the new fact's own key, the existing value won; otherwise the
        // new fact displaced the retracted one.
        foreach (var edge in retracted)
        {
            bool selfRetracted = string.Equals(edge, edgeKey, StringComparison.Ordinal);
            log.Append(new MindChange(
                triple.Subject.Surface, cue, EdgeObject(edge), triple.Object?.Surface,
                null, source, selfRetracted ? Winner.Existing : Winner.New,
                string.Format(CultureInfo.InvariantCulture,
                    "functional-slot revision ({0}): retracted {1}", cue, edge),
                source.FetchedAt));
        }
    }

    /// <summary>The object part of an edge key; null when absent or "∅".</summary>
    private static string? EdgeObject(string edgeKey)
    {
        // For example "a|IsA|b" gives "b", while a key with no bar, or one ending in a bar, gives
        // null.
        int bar = edgeKey.LastIndexOf('|');
        if (bar < 0 || bar + 1 >= edgeKey.Length) return null;
        var obj = edgeKey.Substring(bar + 1);
        return obj == "∅" ? null : obj;
    }

    /// <summary>
    /// Renders "introducer subject verb object", leaving out an empty verb and a missing object.
    /// For example, introducer "if", subject "water", verb "freezes" and no object give "if water
    /// freezes".
    /// </summary>
    private static string RenderCondition(string introducer, Triple clause)
    {
        var sb = new StringBuilder(introducer.Trim());
        sb.Append(' ').Append(clause.Subject.Surface);
        if (clause.Verb.Length > 0) sb.Append(' ').Append(clause.Verb);
        if (clause.Object is { } obj) sb.Append(' ').Append(obj.Surface);
        return sb.ToString();
    }

    /// <summary>
    /// A vocabulary entry classed ProperNoun wins. Otherwise the first character decides: uppercase
    /// gives ProperNoun and anything else CommonNoun, so a capitalised surface the vocabulary knows
    /// as a common noun still comes out ProperNoun. An empty surface gives Unknown.
    /// </summary>
    private static OpClass SubjectClassOf(Vocab.Vocab vocab, string surface)
    {
        if (string.IsNullOrEmpty(surface)) return OpClass.Unknown;
        if (vocab.TryGetId(surface.ToLowerInvariant(), out var id) && vocab.Class(id) == OpClass.ProperNoun)
            return OpClass.ProperNoun;
        return char.IsUpper(surface[0]) ? OpClass.ProperNoun : OpClass.CommonNoun;
    }

    /// <summary>
    /// An opening sentence is a lead candidate when it has at least 8 tokens,
    /// starts with the subject and contains one of the language's copula
    /// surfaces after it.
    /// </summary>
    public static bool IsLeadCandidate(
        IReadOnlyList<TokenId> ids, TokenId subject, IReadOnlyList<string> copulas, Vocab.Vocab vocab)
    {
        ArgumentNullException.ThrowIfNull(ids); ArgumentNullException.ThrowIfNull(copulas); ArgumentNullException.ThrowIfNull(vocab);
        if (ids.Count < 8) return false;
        // Only the SurfaceId part of each TokenId is compared, so ids differing in the other
        // component still match the subject.
        if (ids[0].SurfaceId != subject.SurfaceId) return false;

        for (int i = 1; i < ids.Count; i++)
        {
            var s = ids[i].SurfaceId;
            // Ids beyond the vocabulary's size are skipped instead of being looked up.
            if (s >= (uint)vocab.Count) continue;
            var surface = vocab.Surface(s);
            foreach (var copula in copulas)
                if (copula == surface) return true;
        }
        return false;
    }

    /// <summary>
    /// Folds a rendering of the article subject onto its canonical surface:
    /// the same name, the bare surname (when unambiguous), a longer name
    /// ending in the subject, a lowercase epithet the subject is typed as,
    /// a birth/death-cued person name sharing a subject token, or a longer
    /// alias ending in the subject's surname.
    /// </summary>
    private static Triple ConsolidateSubject(
        Triple triple, string subjectCanonical, string subjNorm, string? subjSurname,
        bool surnameAmbiguous, IReadOnlySet<string> epithetHeads, string[] subjTokens,
        ILanguage language)
    {
        // Cases for subject "alpha beta": "beta" folds when unambiguous, and "gamma alpha beta"
        // folds as a longer name ending in the subject. "delta gamma beta" folds through the
        // longer-surname-alias case, since it has more tokens, at most six, no digits and ends in
        // "beta".
        var folded = FoldName(triple.Subject.Surface);
        var surface = triple.Subject.Surface;
        bool multiWord = subjNorm.Contains(' ', StringComparison.Ordinal);

        bool sameIdentity =
            folded == subjNorm
            || (subjSurname is not null && !surnameAmbiguous && folded == subjSurname)
            || (multiWord && folded.Length > subjNorm.Length
                && folded.EndsWith(" " + subjNorm, StringComparison.Ordinal))
            || (surface.Length > 0 && !char.IsUpper(surface[0])
                && !triple.SubjectModified && epithetHeads.Contains(folded))
            || (multiWord && IsBirthOrDeathCued(triple, language)
                && IsMultiTokenPersonShape(folded) && SharesContentToken(folded, subjTokens))
            || (multiWord && subjSurname is not null && IsMultiTokenPersonShape(folded)
                && IsLongerSurnameAlias(folded, subjTokens, subjSurname));

        if (!sameIdentity) return triple;
        // The triple comes back untouched when its surface already equals the canonical one
        // exactly.
        if (string.Equals(surface, subjectCanonical, StringComparison.Ordinal)) return triple;
        // Only the subject surface changes; the other fields of the subject entity and of the
        // triple are kept.
        return triple with { Subject = triple.Subject with { Surface = subjectCanonical } };
    }

    /// <summary>
    /// True when any modifier is a birth or death cue according to the language; null or empty
    /// modifiers give false.
    /// </summary>
    private static bool IsBirthOrDeathCued(Triple triple, ILanguage language)
    {
        var modifiers = triple.Modifiers;
        if (modifiers is null || modifiers.Count <= 0) return false;
        foreach (var m in modifiers)
            if (language.IsBirthEventCue(m) || language.IsDeathEventCue(m)) return true;
        return false;
    }

    /// <summary>
    /// The candidate must have more tokens than the subject, at most six, and the same last token.
    /// For example, a three-token name ending in "beta" qualifies for subject "alpha beta", and a
    /// two-token one does not.
    /// </summary>
    private static bool IsLongerSurnameAlias(string cand, string[] subjTokens, string subjSurname)
    {
        var tokens = cand.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length <= subjTokens.Length || tokens.Length > 6) return false;
        return string.Equals(tokens[^1], subjSurname, StringComparison.Ordinal);
    }

    /// <summary>
    /// Two to six tokens, none containing a digit; "alpha beta 2" is rejected by the digit.
    /// </summary>
    private static bool IsMultiTokenPersonShape(string folded)
    {
        var tokens = folded.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length < 2 || tokens.Length > 6) return false;
        foreach (var token in tokens)
        {
            if (token.Length == 0) return false;
            foreach (var ch in token)
                if (char.IsDigit(ch)) return false;
        }
        return true;
    }

    /// <summary>
    /// Tokens shorter than three characters are ignored on both sides, so a shared "de" or "al"
    /// never links a candidate to the subject.
    /// </summary>
    private static bool SharesContentToken(string candFolded, string[] subjTokens)
    {
        var candTokens = candFolded.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var subjToken in subjTokens)
        {
            if (subjToken.Length < 3) continue;
            foreach (var candToken in candTokens)
                if (candToken.Length >= 3 && string.Equals(subjToken, candToken, StringComparison.Ordinal))
                    return true;
        }
        return false;
    }

    /// <summary>
    /// Head words of the subject's is-a objects that no capitalised (named)
    /// subject in the same source is also typed as.
    /// </summary>
    private static IReadOnlySet<string> EpithetTypeHeads(IReadOnlyList<Triple> triples, string subjNorm)
    {
        // For example, if the subject is-a "roman emperor" and a capitalised "Gamma" is-a
        // "emperor", the head "emperor" is removed, so a lowercase "the emperor" will not fold
        // onto the subject.
        var heads = new HashSet<string>(StringComparer.Ordinal);
        var namedHeads = new HashSet<string>(StringComparer.Ordinal);
        foreach (var t in triples)
        {
            if (t.Relation != TripleRelation.IsA || t.Object is null) continue;
            var head = HeadWord(t.Object.Surface);
            if (head.Length == 0) continue;
            if (FoldName(t.Subject.Surface) == subjNorm)
                heads.Add(head);
            else if (t.Subject.Surface.Length > 0 && char.IsUpper(t.Subject.Surface[0]))
                namedHeads.Add(head);
        }
        heads.ExceptWith(namedHeads);
        // The subject's own folded name is never treated as an epithet.
        heads.Remove(subjNorm);
        return heads;
    }

    /// <summary>
    /// The last folded word, or the whole folded surface when it has no space.
    /// </summary>
    private static string HeadWord(string surface)
    {
        var folded = FoldName(surface);
        int space = folded.LastIndexOf(' ');
        return space >= 0 ? folded.Substring(space + 1) : folded;
    }

    /// <summary>
    /// Location facts for the subject from the lead: places introduced by a
    /// spatial preposition in the first 24 sentences, starting from the first
    /// one that names the subject; falls back to the first 4000 characters.
    /// </summary>
    internal static IReadOnlyList<Triple> LeadDefinitionalLocationTriples(
        ILanguage language, string markdown, string subjectSurface)
    {
        ArgumentNullException.ThrowIfNull(language);
        if (string.IsNullOrWhiteSpace(markdown) || string.IsNullOrWhiteSpace(subjectSurface))
            return Array.Empty<Triple>();
        var subjNorm = FoldName(subjectSurface);
        if (subjNorm.Length == 0) return Array.Empty<Triple>();

        int seen = 0;
        var places = new List<string>();
        var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool subjectReached = false;
        foreach (var sentence in language.SplitSentences(markdown))
        {
            // Every split sentence counts toward the 24-sentence limit, including those before the
            // subject first appears.
            if (++seen > 24) break;
            var lower = sentence.ToLowerInvariant();
            bool namesSubject = lower.Contains(subjNorm, StringComparison.Ordinal) || SubjectTokensHit(lower, subjNorm);
            if (namesSubject) subjectReached = true;
            // Once a sentence names the subject, every later sentence inside the limit contributes
            // places, whether or not it names the subject.
            if (!namesSubject && !subjectReached) continue;
            foreach (var place in SpatialPlacesIn(language, sentence))
                if (unique.Add(place)) places.Add(place);
        }

        // The fallback scans the first 4000 characters as one span, and only when the subject or
        // its surname occurs in them.
        if (places.Count == 0)
        {
            var head = markdown.Substring(0, Math.Min(markdown.Length, 4000));
            var lowerHead = head.ToLowerInvariant();
            if (lowerHead.Contains(subjNorm, StringComparison.Ordinal) || SubjectTokensHit(lowerHead, subjNorm))
            {
                foreach (var place in SpatialPlacesIn(language, head))
                    if (unique.Add(place)) places.Add(place);
            }
        }

        if (places.Count == 0) return Array.Empty<Triple>();

        var result = new List<Triple>(places.Count);
        foreach (var place in places)
        {
            // Each place becomes a NonPast AtLoc fact with no verb and sentence index 0, stated of
            // the unfolded subject surface.
            result.Add(new Triple
            {
                Subject = new TripleEntity(subjectSurface, null, null, 0),
                Relation = TripleRelation.AtLoc,
                Verb = string.Empty,
                Object = new TripleEntity(place, null, null, 0),
                Tense = FactTense.NonPast,
                SentenceIndex = 0,
            });
        }
        return result;
    }

    /// <summary>
    /// Only multi-token subjects qualify, and only a surname of at least four characters counts.
    /// The match is a plain substring test, so "beta" also hits inside a longer word containing it.
    /// </summary>
    private static bool SubjectTokensHit(string lowerSentence, string subjNorm)
    {
        var tokens = subjNorm.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length < 2) return false;
        var surname = tokens[^1];
        return surname.Length >= 4 && lowerSentence.Contains(surname, StringComparison.Ordinal);
    }

    /// <summary>
    /// Capitalised runs (up to three words, name particles allowed inside)
    /// following a spatial preposition.
    /// </summary>
    private static IEnumerable<string> SpatialPlacesIn(ILanguage language, string sentence)
    {
        var words = language.SplitWords(sentence);
        // Stops one short of the end because a preposition needs at least one following word.
        for (int i = 0; i < words.Count - 1; i++)
        {
            if (!language.IsSpatialPrep(words[i].ToLowerInvariant())) continue;

            var place = new List<string>();
            for (int j = i + 1; j < words.Count && place.Count < 3; j++)
            {
                // Edge punctuation is removed, so "Paris," still counts as a capitalised word.
                var word = words[j].Trim().TrimEnd(',', '.', ';', ':', ')', '(');
                if (word.Length == 0) break;
                var lower = word.ToLowerInvariant();
                // A particle is taken only after the first word and only when the language also
                // classes it as a function word. Particles count toward the three-word cap: "in
                // Rio de Janeiro" yields "Rio de Janeiro".
                bool nameParticle = language.IsFunctionWord(lower) && place.Count > 0
                    && lower is "de" or "da" or "del" or "di" or "van" or "von";
                if (nameParticle)
                {
                    place.Add(word);
                    continue;
                }
                // The run ends at a function word, another preposition, a temporal noun or a
                // lowercase word: "in Paris during" yields "Paris", and "in the city" yields
                // nothing.
                if (language.IsFunctionWord(lower) || language.IsSpatialPrep(lower)
                    || language.IsTemporalNoun(lower) || !char.IsUpper(word[0]))
                    break;
                place.Add(word);
            }

            if (place.Count != 0) yield return string.Join(' ', place);
        }
    }

    /// <summary>
    /// Location facts whose subject is one of the subject's own is-a
    /// definitions are also stated of the subject itself (once per place).
    /// </summary>
    internal static List<Triple> PromoteDefinitionalLocations(
        List<Triple> kept, string subjectSurface, string subjNorm, ILanguage language)
    {
        // A list with nothing to promote is returned as the same instance, not a copy.
        ArgumentNullException.ThrowIfNull(kept);
        ArgumentNullException.ThrowIfNull(language);
        if (kept.Count == 0 || string.IsNullOrWhiteSpace(subjectSurface)) return kept;

        // Holds each of the subject's is-a objects plus its head word, compared
        // case-insensitively. For example, "port city" adds both "port city" and "city".
        var definitions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in kept)
        {
            if (t.Relation != TripleRelation.IsA || t.Object is null || FoldName(t.Subject.Surface) != subjNorm) continue;
            var obj = t.Object.Surface.Trim();
            if (obj.Length == 0) continue;
            definitions.Add(obj);
            var head = language.HeadWordOf(obj).Trim();
            if (head.Length > 0) definitions.Add(head);
        }
        if (definitions.Count == 0) return kept;

        var promoted = new List<Triple>();
        var places = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // An AtLoc fact whose subject, or that subject's head word, is one of the definitions is
        // restated of the article subject. Each place is promoted only once, and the original
        // facts remain.
        foreach (var t in kept)
        {
            if (t.Relation != TripleRelation.AtLoc || t.Object is null) continue;
            var subject = t.Subject.Surface.Trim();
            if (subject.Length == 0) continue;
            var subjectHead = language.HeadWordOf(subject).Trim();
            if (!definitions.Contains(subject) && !definitions.Contains(subjectHead)) continue;
            var place = t.Object.Surface.Trim();
            if (place.Length != 0 && places.Add(place))
                promoted.Add(t with { Subject = new TripleEntity(subjectSurface, null, null, 0) });
        }
        if (promoted.Count == 0) return kept;

        // Promoted facts go after all kept ones, so the original order is unchanged.
        var result = new List<Triple>(kept.Count + promoted.Count);
        result.AddRange(kept);
        result.AddRange(promoted);
        return result;
    }

    /// <summary>
    /// Birth and death year facts from a "Name (born – died)" parenthetical in
    /// one of the first 8 sentences.
    /// </summary>
    internal static IReadOnlyList<Triple> LeadLifeRangeTriples(
        ILanguage language, string markdown, string subjectSurface)
    {
        // Without both cue strings the two facts could not be marked, so nothing is produced.
        if (language.BirthEventCue.Length == 0 || language.DeathEventCue.Length == 0)
            return Array.Empty<Triple>();

        int seen = 0;
        foreach (var sentence in language.SplitSentences(markdown))
        {
            if (++seen > 8) break;
            // Only the first of the first 8 sentences that yields a valid range is used, and it
            // produces a birth fact and a death fact.
            if (LifeRangeOf(language, sentence, subjectSurface) is { } range)
                return [Fact(range.Born, language.BirthEventCue), Fact(range.Died, language.DeathEventCue)];
        }
        return Array.Empty<Triple>();

        // Each fact is a Past When relation whose object is the year and whose single modifier is
        // the language's birth or death cue.
        Triple Fact(int year, string cue) => new()
        {
            Subject = new TripleEntity(subjectSurface, null, null, 0),
            Relation = TripleRelation.When,
            Verb = string.Empty,
            Object = new TripleEntity(year.ToString(CultureInfo.InvariantCulture), null, null, 0),
            Modifiers = [cue],
            Tense = FactTense.Past,
            SentenceIndex = 0,
        };
    }

    /// <summary>
    /// Returns a birth and death year taken from the first parenthesis, but only when the sentence
    /// begins with a capitalised name before it that shares a subject token.
    /// </summary>
    private static (int Born, int Died)? LifeRangeOf(ILanguage language, string sentence, string subjectSurface)
    {
        int open = sentence.IndexOf('(');
        // A parenthesis at position 0 has no name before it, so it is rejected along with a
        // missing one.
        if (open <= 0) return null;
        int close = sentence.IndexOf(')', open + 1);
        if (close < 0) return null;

        var head = sentence.Substring(0, open);
        var headWords = head.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (headWords.Length == 0) return null;
        // Every word before the parenthesis must be capitalised or a name particle, so "The
        // philosopher Alpha Beta (" fails on "philosopher".
        foreach (var word in headWords)
        {
            var trimmed = word.TrimEnd(',', ';', ':', '.');
            if (trimmed.Length != 0 && !IsNamePrefixParticle(trimmed) && !char.IsUpper(trimmed[0]))
                return null;
        }

        var foldedHead = FoldName(head);
        bool namesSubject = false;
        // One subject token of at least three characters, found as a substring of the folded head,
        // is enough.
        foreach (var token in FoldName(subjectSurface).Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (token.Length >= 3 && foldedHead.Contains(token, StringComparison.Ordinal))
            {
                namesSubject = true;
                break;
            }
        }
        if (!namesSubject) return null;

        var inner = sentence.Substring(open + 1, close - open - 1);
        // Dash-like separators are tried first and a plain hyphen second. For example, "12 May
        // 1850 – 3 June 1920" gives 1850 and 1920, and "1850-1920" passes through the hyphen
        // fallback.
        var parts = inner.Split(new[] { '–', '—', '−' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2) parts = inner.Split('-', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2) return null;

        if (YearOf(parts[0]) is not { } born || YearOf(parts[1]) is not { } died) return null;
        // Died before born, or a span over 130 years, is rejected: 1850 to 1920 passes with 70,
        // and 1850 to 1990 fails with 140.
        if (died < born || died - born > 130) return null;
        return (born, died);
    }

    /// <summary>
    /// Matched case-insensitively, so "Of" and "of" both qualify.
    /// </summary>
    private static bool IsNamePrefixParticle(string token)
    {
        if (token.Length == 0) return false;
        return new[] { "of", "de", "del", "da", "di", "van", "von", "der", "den", "la", "le", "the", "and" }
            .Any(p => token.Equals(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The single four-digit year (1000–2100) in a span; null if none or several.</summary>
    private static int? YearOf(string span)
    {
        int? year = null;
        // Splits on space, comma and period. "May 1850" gives 1850, "1850 1851" gives null, and
        // "1850s" is not a year because it has five characters.
        foreach (var part in span.Split(new[] { ' ', ',', '.' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (part.Length == 4
                && int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
                && value >= 1000 && value <= 2100)
            {
                if (year.HasValue) return null;
                year = value;
            }
        }
        return year;
    }

    /// <summary>Trimmed, lower-cased and stripped of diacritics.</summary>
    private static string FoldName(string s)
    {
        // FormD decomposition splits accented letters into a base letter plus combining marks, and
        // the marks are dropped: "É" folds to "e".
        var decomposed = s.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// A multi-word subject always becomes a compound, ignoring the graph. A single word uses an
    /// existing compound if there is one. Otherwise a compound starting or ending with the word
    /// wins when the graph counts it more often than the bare word; failing that the word is
    /// interned. For example, bare "beta" at 3 and "alpha beta" at 5 gives "alpha beta".
    /// </summary>
    private static TokenId ResolveSubjectId(Context ctx, string subjectSurface, ArticleGraph graph)
    {
        var lower = subjectSurface.ToLowerInvariant();
        if (subjectSurface.Trim().Contains(' '))
            return TokenId.From(InsertCompound(ctx.Vocab, ctx.Compounds, subjectSurface, CompoundSource.WikipediaTitle), 0);

        if (ctx.Compounds.TryLookup(lower) is { } compoundId)
            return TokenId.From(compoundId, 0);

        uint bareCount = ctx.Vocab.TryGetId(lower, out var bareId)
            ? graph.Unigrams.GetValueOrDefault(TokenId.From(bareId, 0))
            : 0u;

        // A compound that extends the bare subject wins when the article uses
        // it more often than the bare surface.
        var suffix = " " + lower;
        var prefix = lower + " ";
        (TokenId Id, uint Count)? best = null;
        foreach (var entry in ctx.Compounds.All)
        {
            var display = entry.Display.ToLowerInvariant();
            if (!display.EndsWith(suffix, StringComparison.Ordinal) && !display.StartsWith(prefix, StringComparison.Ordinal))
                continue;
            var tokenId = TokenId.From(entry.SurfaceId, 0);
            var count = graph.Unigrams.GetValueOrDefault(tokenId);
            if (count != 0 && count > bareCount && (best is null || count > best.Value.Count))
                best = (tokenId, count);
        }
        if (best is { } found) return found.Id;

        return TokenId.From(ctx.Vocab.InternWithDisplay(lower, subjectSurface), 0);
    }

    /// <summary>
    /// Always uses the dependency backend and collects no parses.
    /// </summary>
    public static IReadOnlyList<SentenceTriples> ExtractPerSentence(
        string text, Vocab.Vocab vocab, CompoundStore compounds, EntityStore entities,
        NgramOracle oracle, ILanguage lang, string subject, DropLog? drops = null,
        bool typePrepositions = true, bool typeTemporal = true)
    {
        ArgumentNullException.ThrowIfNull(text); ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(compounds); ArgumentNullException.ThrowIfNull(entities);
        ArgumentNullException.ThrowIfNull(oracle); ArgumentNullException.ThrowIfNull(lang);
        ArgumentNullException.ThrowIfNull(subject);
        return SentenceExtraction.Extract(new ExtractionRequest(
            text, vocab, compounds, entities, oracle, lang, subject, drops,
            typePrepositions, typeTemporal, null, false),
            ExtractionBackend.Dependency);
    }

    /// <summary>
    /// Expects the spans in ascending start order. Once i moves past a span's start without
    /// matching it, that span and every later one are never used.
    /// </summary>
    private static List<TokenId> ResolveTokenStream(Context ctx, IReadOnlyList<string> words)
    {
        var spans = ctx.Compounds.FindIn(words);
        var ids = new List<TokenId>(words.Count);
        int i = 0;
        int nextSpan = 0;
        while (i < words.Count)
        {
            if (nextSpan < spans.Count && spans[nextSpan].Item1 == i)
            {
                var (_, length, surfaceId) = spans[nextSpan];
                var display = string.Join(' ', words.Skip(i).Take(length));
                // Registering the matched text again is a no-op when the compound exists; the
                // token id comes from the span's own surface id.
                InsertCompound(ctx.Vocab, ctx.Compounds, display, CompoundSource.CorpusMined);
                ids.Add(TokenId.From(surfaceId, 0));
                i += length;
                nextSpan++;
            }
            else
            {
                var lower = words[i].ToLowerInvariant();
                // Words are keyed by their lowercase form with the original casing as display. A
                // class is set only when the vocabulary has none, so existing classes are never
                // overwritten.
                var id = ctx.Vocab.InternWithDisplay(lower, words[i]);
                if (ctx.Vocab.Class(id) == OpClass.Unknown)
                {
                    var cls = ctx.Language.Classify(lower);
                    if (cls != OpClass.Unknown) ctx.Vocab.SetClass(id, cls);
                }
                ids.Add(TokenId.From(id, 0));
                i++;
            }
        }
        return ids;
    }

    /// <summary>
    /// A known compound resolves to its id. Any other multi-word surface gives null, and a single
    /// word is interned.
    /// </summary>
    private static TokenId? ResolveSurfaceForTriple(Context ctx, string surface)
    {
        var lower = surface.ToLowerInvariant();
        if (ctx.Compounds.TryLookup(lower) is { } compoundId)
            return TokenId.From(compoundId, 0);
        if (lower.Contains(' ')) return null;
        return TokenId.From(ctx.Vocab.InternWithDisplay(lower, surface), 0);
    }

    /// <summary>
    /// An is-a object whose head is a temporal noun, a gerund, or a known
    /// non-category word class is not a category.
    /// </summary>
    private static bool IsNonCategoryIsaObject(TripleEntity? obj, Vocab.Vocab vocab, ILanguage lang)
    {
        if (obj is null) return false;
        var words = obj.Surface.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return false;
        // Only the last word is judged; "next summer" is rejected if "summer" is a temporal noun.
        var head = words[^1].ToLowerInvariant();
        if (lang.IsTemporalNoun(head)) return true;
        if (RecordQuality.IsGerundObject(obj.Surface, lang)) return true;
        // A head the vocabulary does not know is accepted as a category.
        if (!vocab.TryGetId(head, out var id)) return false;
        return vocab.Class(id) is OpClass.ProperNoun or OpClass.Adjective or OpClass.Adverb
            or OpClass.Det or OpClass.Prep or OpClass.Conj or OpClass.SubordConj or OpClass.Pron;
    }

    /// <summary>
    /// Mines runs of capitalised words (bridged by up to two connectors or
    /// title function words) as corpus compounds.
    /// </summary>
    private static void MineProperNounCompounds(Context ctx, IReadOnlyList<string> words)
    {
        int start = 0;
        while (start < words.Count)
        {
            // A run may open with a capitalised title word such as "The", which is then kept in
            // the compound's display.
            bool openedByFunctionWord = false;
            if (!IsProperNounRunToken(ctx, words[start]))
            {
                if (!IsTitleOpeningFunctionWord(words[start]))
                {
                    start++;
                    continue;
                }
                openedByFunctionWord = true;
            }

            // Opened by a function word, the run has no proper token yet, so lastProper starts at
            // -1 and the count at 0.
            int lastProper = openedByFunctionWord ? -1 : start;
            int properCount = openedByFunctionWord ? 0 : 1;
            int j = start + 1;
            while (j < words.Count)
            {
                if (IsProperNounRunToken(ctx, words[j]))
                {
                    lastProper = j;
                    properCount++;
                    j++;
                    continue;
                }

                int k = j;
                int bridged = 0;
                // At most two connectors or title words are bridged, and only when a proper token
                // follows them. For example, "Bank of the Nile" bridges "of the" and gives a
                // two-proper run.
                while (k < words.Count && bridged < 2
                       && (IsNameConnector(words[k]) || IsTitleOpeningFunctionWord(words[k])))
                {
                    k++;
                    bridged++;
                }
                if (bridged <= 0 || k >= words.Count || !IsProperNounRunToken(ctx, words[k])) break;
                j = k;
            }

            // At least two proper tokens are needed, and the display runs from start to the last
            // proper token, so trailing connectors are left out: "The Grand Hotel" is stored
            // whole.
            if (properCount >= 2 && lastProper >= start)
            {
                var display = string.Join(' ', words.Skip(start).Take(lastProper - start + 1));
                InsertCompound(ctx.Vocab, ctx.Compounds, display, CompoundSource.CorpusMined);
            }
            // Scanning resumes after the last proper token; a run that opened with a function word
            // and found no proper token advances by one.
            start = lastProper >= 0 ? lastProper + 1 : start + 1;
        }
    }

    /// <summary>
    /// Only the exact lowercase forms match; capitalised "Of" or "The" are handled as title words
    /// instead.
    /// </summary>
    private static bool IsNameConnector(string word) => word is "of" or "the";

    private static bool IsTitleOpeningFunctionWord(string word)
    {
        if (word.Length == 0 || !char.IsUpper(word[0])) return false;
        return word.ToLowerInvariant() is "on" or "the" or "of" or "a" or "an";
    }

    /// <summary>
    /// Digits, apostrophes and other marks disqualify a word, so a name like "O'Neil" breaks a run.
    /// </summary>
    private static bool IsProperNounRunToken(Context ctx, string word)
    {
        if (word.Length == 0 || !char.IsUpper(word[0])) return false;
        foreach (var ch in word)
            if (!char.IsLetter(ch) && ch != '-') return false;
        var cls = ctx.Language.Classify(word.ToLowerInvariant());
        // Relies on the OpClass order: every class from Det through Poss is treated as a
        // function class.
        return cls is not (>= OpClass.Det and <= OpClass.Poss);
    }

    /// <summary>
    /// An existing compound's id is returned without adding an entry, so the CompoundSource of the
    /// first insertion is the one kept.
    /// </summary>
    private static uint InsertCompound(Vocab.Vocab vocab, CompoundStore compounds, string display, CompoundSource source)
    {
        var lower = display.ToLowerInvariant();
        if (compounds.TryLookup(lower) is { } existing) return existing;
        var id = vocab.InternWithDisplay(lower, display);
        compounds.Add(new CompoundEntry(display, source, id));
        return id;
    }

    /// <summary>
    /// Each successor list is copied into a new list, so the article's graph shares no list
    /// instances with the temporary one; keys already in the destination are overwritten.
    /// </summary>
    private static void CopyGraphInto(ArticleGraph src, ArticleGraph dst)
    {
        foreach (var kv in src.Unigrams) dst.Unigrams[kv.Key] = kv.Value;
        foreach (var kv in src.Bigrams) dst.Bigrams[kv.Key] = kv.Value;
        foreach (var kv in src.Trigrams) dst.Trigrams[kv.Key] = kv.Value;
        foreach (var kv in src.FourGrams) dst.FourGrams[kv.Key] = kv.Value;
        foreach (var kv in src.FiveGrams) dst.FiveGrams[kv.Key] = kv.Value;
        foreach (var kv in src.SentenceInitial) dst.SentenceInitial[kv.Key] = kv.Value;
        dst.SetTotalTokens(src.TotalTokens);
        foreach (var kv in src.BigramSucc) dst.BigramSucc[kv.Key] = new List<(TokenId, uint)>(kv.Value);
        foreach (var kv in src.TrigramSucc) dst.TrigramSucc[kv.Key] = new List<(TokenId, uint)>(kv.Value);
        foreach (var kv in src.FourGramSucc) dst.FourGramSucc[kv.Key] = new List<(TokenId, uint)>(kv.Value);
        foreach (var kv in src.FiveGramSucc) dst.FiveGramSucc[kv.Key] = new List<(TokenId, uint)>(kv.Value);
    }
}
