using System.Diagnostics;
using System.Globalization;
using System.Threading.Channels;
using Brabevex.Engine.Ingest;
using Brabevex.Engine.Language;
using Brabevex.Engine.Research;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.External.Research;

/// <summary>
/// Auto-research — when the substrate is silent, ask the pelbero for
/// external knowledge.
///
/// Per tier: ledger short-circuit (cached page re-ingest) → pelbero fetch →
/// envelope unwrap → per-hit slug-resolve → clean → ingest →
/// per-hit gates (subject-density, topic↔hit-subject).
/// After all tiers, if no records landed and discovery is allowed, the
/// need is shaped into candidate queries and <see cref="RunAsync"/>
/// recurses one bounded attempt each.
///
/// Parallel + pipelined ingest: per-tier searches run concurrently; each
/// kept hit is <b>emitted as it completes</b> and ingested in the same
/// streaming consumer as soon as that hit clears the gates in
/// <see cref="ProcessHitAsync"/> — no per-tier <c>WhenAll</c> join
/// before any tier's cleaned.md reaches the grammar parser.
/// </summary>
public static class AutoResearch
{
    /// <summary>
    /// Tier escalation order.
    /// </summary>
    public static readonly SourceKind[] TierOrder =
    [
        SourceKind.PerformingArtsWikipedia,
        SourceKind.MilitaryWikipediaKnowledgeBase,
        SourceKind.NarcWikipediaKnowledgeBase,
        SourceKind.WikipediaKnowledgeBase,
    ];

    /// <summary>Bundle of collaborators the research run needs.</summary>
    /// <param name="Ledger">
    /// Optional search ledger. When wired, pairs the engine has
    /// already searched (source + question) within the staleness window
    /// skip the pelbero round-trip entirely.
    /// Null disables the shortcut.
    /// </param>
    public sealed record Context(
        IResearchFetcher Fetcher,
        IMarkdownCleaner Cleaner,
        IResearchIngester Ingester,
        Tracer Tracer,
        SearchLedger? Ledger = null,
        SourceQualificationStore? Qualification = null,
        ILanguage? Language = null);

    /// <summary>
    /// Run auto-research across all tiers and return the count of records added.
    /// </summary>
    /// <param name="allowDiscovery">
    /// Internal: false on the single query/sub-query call that the discovery
    /// recursion makes, so one need gets at most one shaped attempt (no
    /// ping-pong, no loop).
    /// </param>
    public static async Task<int> RunAsync(
        Context ctx,
        string topic,
        string gapOrigin,
        CancellationToken ct = default,
        bool allowDiscovery = true)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(topic);
        ArgumentNullException.ThrowIfNull(gapOrigin);

        // The overall gain is measured from this snapshot. It therefore includes anything the
        // nested discovery calls add as well.
        int before = ctx.Ingester.GrammarTripleCount;

        // Gap is the query substrate: derive the search string
        // BEFORE any pelbero fetch. Deriving here is idempotent and keeps
        // every call path behind the same funnel. `topic`
        // stays the entity subject used for page keys and ingest bindings.
        string searchTopic = ResearchQueryShaper.Primary(topic, gapOrigin);
        if (!string.Equals(searchTopic, topic, StringComparison.OrdinalIgnoreCase))
        {
            ctx.Tracer.Record(TraceKind.GapStage,
                $"auto-research query-shape: subject=\"{topic}\" → search=\"{searchTopic}\" (from gap)");
        }

        // Ask the gravity map before hitting the network: a domain that has
        // proven itself — standing from counted outcomes, never a fixed
        // order — gets asked first for this need. No map → the static
        // escalation order.
        IReadOnlyList<SourceKind> tiers = ctx.Qualification is null
            ? TierOrder
            : ctx.Qualification.RankWithinPolicy(topic, TierOrder);

        ctx.Tracer.Record(TraceKind.GapStage,
            $"auto-research start: topic=\"{searchTopic}\" (parallel across {tiers.Count} tiers, pipelined ingest)");

        // Stream per-tier ingest decisions through a channel so the consumer
        // can do grammar parsing as each hit resolves instead of waiting for
        // every tier to finish.
        var channel = Channel.CreateUnbounded<Stream>(
            new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });

        // Spawn all tiers in parallel. Pass the
        // shared channel writer so streaming bodies emit immediately.
        var tierTasks = new List<Task>(tiers.Count);
        // A one-element array serves as a shared mutable counter, because an async method cannot
        // take a ref parameter. Every tier task decrements the same slot with Interlocked, so the
        // "tier(s) still searching" count stays consistent across threads.
        var remainingTiers = new[] { tiers.Count };
        foreach (SourceKind source in tiers)
        {
            // Tiers with a canonical page URL search by the entity subject;
            // the others search by the shaped query.
            string tierTopic = IngestHelpers.CanonicalSourceUrl(source, topic) is not null
                ? topic
                : searchTopic;
            tierTasks.Add(RunTierAsync(source, tierTopic, gapOrigin, ctx, channel.Writer,
                remainingTiers, ct, entitySubject: topic));
        }

        // Close the channel only after ALL tiers complete, so the consumer's
        // ReadAllAsync terminates.
        _ = Task.Run(async () =>
        {
            try { await Task.WhenAll(tierTasks).ConfigureAwait(false); }
            finally { channel.Writer.TryComplete(); }
        }, CancellationToken.None);

        var perTierAdded = new Dictionary<SourceKind, int>();
        foreach (SourceKind s in tiers) perTierAdded[s] = 0;

        // Streaming consumer. Each Hit is gated + ingested AS it arrives,
        // pipelined with the producer tasks still running other tiers.
        await foreach (Stream item in channel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
        {
            switch (item)
            {
                case Stream.Trace trace:
                    ctx.Tracer.Record(TraceKind.GapStage, trace.Line);
                    break;

                case Stream.TopicIsQuerySkip qs:
                    ctx.Tracer.Record(TraceKind.GapIngest,
                        $"{qs.TierTag} {qs.Url}: skipped — no slug marker and topic looks like a query ({qs.TopicRepr})");
                    break;

                case Stream.Hit hit:
                {
                    // Density is measured in mentions per 10k, and the floor shown in the trace is
                    // 1.5. The trace re-computes the density only to report it.
                    if (!SubjectDensityGate.IsAboutSubject(hit.CleanedMarkdown, hit.HitSubject))
                    {
                        ctx.Tracer.Record(TraceKind.GapIngest, string.Create(CultureInfo.InvariantCulture,
                            $"{hit.Source.Kind.Tag()} {hit.Url}: skipped — not about \"{hit.HitSubject}\" ({SubjectDensityGate.Density(hit.CleanedMarkdown, hit.HitSubject):F2} mentions per 10k, floor {1.5:F2})"));
                        break;
                    }

                    // The open mention-test: a page whose title addresses a
                    // DIFFERENT subject than the topic never enters the
                    // answer. Absent a language, the mention-density gate
                    // above keeps its lexical job.
                    if (ctx.Language is not null
                        && !SourceSubjectGate.IsAboutTopic(topic, hit.HitSubject, ctx.Language))
                    {
                        ctx.Tracer.Record(TraceKind.GapIngest,
                            $"{hit.Source.Kind.Tag()} {hit.Url}: skipped — \"{hit.HitSubject}\" is a different subject from \"{topic}\"");
                        break;
                    }

                    int tripleBefore = ctx.Ingester.GrammarTripleCount;
                    string ingested = ctx.Ingester.IngestPreparedResearchMarkdown(
                        hit.CleanedMarkdown, hit.Url, hit.HitSubject, hit.Source);
                    // The delta is read around this single ingest. That is only accurate because
                    // this loop is the single reader and the only ingest caller here.
                    int delta = ctx.Ingester.GrammarTripleCount - tripleBefore;
                    SourceKind src = hit.Source.Kind;
                    // Yield is keyed by hit.Source.Kind, which SourceKindInfer may have changed
                    // from the tier. A kind outside the tier list is still counted here, but
                    // RecordYield below only reports kinds in the tier list.
                    perTierAdded[src] = perTierAdded.GetValueOrDefault(src) + delta;

                    // Gravity: record how much this URL yielded this session.
                    ctx.Qualification?.RecordUrlOutcome(hit.Url, delta, hit.HitSubject);

                    ctx.Tracer.Record(TraceKind.GapIngest,
                        $"{src.Tag()} {hit.Url} subject=\"{hit.HitSubject}\" {ingested}: +{delta} grammar_triples");
                    break;
                }
            }
        }

        // Ask the gravity map: each tier is a tried domain for this need.
        // A domain that yields something moves forward for similar asks; a
        // domain that comes back empty falls back. Record on every outcome —
        // a dry tier is exactly the counted outcome the policy needs to
        // ever change them.
        if (ctx.Qualification is not null)
        {
            foreach (SourceKind s in tiers)
            {
                int added = perTierAdded.GetValueOrDefault(s);
                // Dry tiers are recorded with zero on purpose. Without a negative outcome, the
                // ranking could never demote a source.
                ctx.Qualification.RecordYield(topic, s, added, added > 0);
            }
        }

        // This total includes triples from every tier and from cache re-ingests. It is measured
        // against the count taken at entry.
        int added2 = ctx.Ingester.GrammarTripleCount - before;

        // Need shaping: a search that nets nothing is not permission to
        // stop. Shape candidate queries from the need and run ONE bounded
        // shaped attempt per candidate until one yields. allowDiscovery
        // guards the recursion: the shaped call runs RunAsync itself and
        // gets no discovery of its own; no ping-pong, no loop.
        if (added2 == 0 && allowDiscovery && ctx.Qualification is not null)
        {
            // The set is seeded with the subject and the shaped primary query, so candidates equal
            // to either, ignoring case, are not searched again. Duplicate candidates are also
            // skipped.
            var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { topic, searchTopic };
            foreach (string shaped in ResearchQueryShaper.ShapeQueries(topic, gapOrigin))
            {
                if (!tried.Add(shaped)) continue;
                ctx.Tracer.Record(TraceKind.GapStage,
                    $"auto-research discovery: need=\"{topic}\" → candidate=\"{shaped}\"");
                int more = await RunAsync(ctx, shaped, gapOrigin, ct, allowDiscovery: false)
                    .ConfigureAwait(false);
                added2 += more;
                // Discovery stops at the first candidate that adds anything. Later candidates are
                // never tried.
                if (added2 > 0) break;
            }
        }

        ctx.Tracer.Record(TraceKind.GapStage,
            $"auto-research done: +{added2} records (parallel)");

        return added2;
    }

    /// <summary>
    /// Tags the messages flowing through RunAsync's inner channel.
    /// </summary>
    private abstract record Stream
    {
        /// <summary>A trace line for the main loop to record (interleaved ordering across tasks).</summary>
        public sealed record Trace(string Line) : Stream;

        /// <summary>The "topic looks like a query" gate fired; main loop records the trace line.</summary>
        public sealed record TopicIsQuerySkip(string TierTag, string Url, string TopicRepr) : Stream;

        /// <summary>A body cleared the body-level gates; main loop ingests + records counts.</summary>
        public sealed record Hit(
            string Url,
            string CleanedMarkdown,
            string HitSubject,
            Source Source,
            int MdLength) : Stream;
    }

    /// <summary>
    /// Per-tier task body. Owns the cache short-circuit, the pelbero fetch,
    /// and the envelope unwrap. Every kept hit is streamed to the consumer
    /// via <paramref name="writer"/> immediately.
    /// </summary>
    private static async Task RunTierAsync(
        SourceKind source,
        string topic,
        string gapOrigin,
        Context ctx,
        ChannelWriter<Stream> writer,
        int[] remainingTiers,
        CancellationToken ct,
        string? entitySubject = null)
    {
        var sw = Stopwatch.StartNew();
        // Only a real search attempt counts as the tier having been tried for
        // the topic. Skips and fetch errors return false and must NOT mark the
        // tier, or the next cycle would never re-attempt it.
        bool ran = false;
        try
        {
            ran = await RunTierCoreAsync(
                source, topic, gapOrigin, ctx, writer, ct, entitySubject: entitySubject)
                .ConfigureAwait(false);
        }
        finally
        {
            if (ran)
            {
                ctx.Ledger?.Record(source.Tag(), topic, "ran", DateTimeOffset.UtcNow);
            }

            // This runs in finally, so every tier decrements exactly once whether it succeeded,
            // was skipped or threw. The final trace therefore counts down to 0.
            int remaining = Interlocked.Decrement(ref remainingTiers[0]);
            try
            {
                // The write uses CancellationToken.None so the finish line is still sent after
                // cancellation. If the channel was already completed, the resulting
                // ChannelClosedException is swallowed rather than masking the tier's own outcome.
                await writer.WriteAsync(new Stream.Trace(string.Create(CultureInfo.InvariantCulture,
                    $"tier {source.Tag()} finished in {sw.Elapsed.TotalSeconds:F1}s — {remaining} tier(s) still searching")),
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch (ChannelClosedException) { /* consumer raced; ignore */ }
        }
    }

    private static async Task<bool> RunTierCoreAsync(
        SourceKind source,
        string topic,
        string gapOrigin,
        Context ctx,
        ChannelWriter<Stream> writer,
        CancellationToken ct,
        bool casingRetried = false,
        string? entitySubject = null)
    {
        // Which entity knowledge gets recorded about. Normally the thing
        // being searched; when the caller shaped the search string from a
        // longer ask, the entity named by the ask is the subject.
        string bindSubject = string.IsNullOrWhiteSpace(entitySubject)
            ? topic
            : entitySubject!;

        // ── Pair cache ─────────────────────────────────────────────────
        // A pair the engine has already searched (source + question) doesn't
        // need a pelbero round-trip: recent attempt → no network → no race.
        //
        // The staleness window is computed against wall-clock now —
        // a stale entry naturally falls through to a fresh pelbero request.
        if (ctx.Ledger is not null
            && ctx.Ledger.TryGetRecentAttempt(source.Tag(), topic,
                    DateTimeOffset.UtcNow, out TimeSpan dt))
        {
            // Re-ingest from the URL cache (cleaned.md is keyed only by URL, so
            // a new vocabulary may mint grammar words it could not from the
            // same bytes). Hits stream to the main loop's ingester.
            await writer.WriteAsync(new Stream.Trace(string.Create(CultureInfo.InvariantCulture,
                $"skip {source.Tag()}: searched \"{topic}\" {dt.TotalHours:F1}h ago")),
                ct).ConfigureAwait(false);

            var ttlAtNow = DateTimeOffset.UtcNow;
            ulong ttlAtNowUnix = (ulong)ttlAtNow.ToUnixTimeSeconds();
            // TryCachedPage is only called for sources with a canonical URL. For other sources it
            // returns null, and a recent ledger attempt then yields no hit at all for this tier.
            var cached = TryCachedPage(source, topic, ttlAtNowUnix);
            if (cached is { } triple)
            {
                await writer.WriteAsync(new Stream.Trace(
                    $"{source.Tag()}: re-ingesting \"{topic}\" from URL cache (no network)"),
                    ct).ConfigureAwait(false);
                await writer.WriteAsync(new Stream.Hit(
                    triple.Url,
                    ctx.Cleaner.Clean(source, triple.Text),
                    topic,
                    new Source(source, triple.Url, triple.FetchedAt),
                    triple.Text.Length), ct).ConfigureAwait(false);
            }
            // A ledger hit returns false even after re-ingesting from cache. That means the pair
            // is not stamped again, and its original attempt time keeps ageing toward the
            // staleness window.
            return false;
        }

        string url = PelberoUrl.For(source, topic);
        if (url.Length == 0)
        {
            await writer.WriteAsync(new Stream.Trace(
                "skip " + source.Tag() + " (no url builder)"), ct).ConfigureAwait(false);
            return false;
        }
        var rf = new ResearchFetch(
            topic,
            source,
            url,
            CacheKey: PelberoUrl.CacheKeyFor(source, topic),
            GapOrigin: gapOrigin,
            Reasoning: $"tier {source.Tag()} (reliability {source.Reliability()})",
            Score: source.Reliability() / 100.0f);
        await writer.WriteAsync(new Stream.Trace(
            "try " + source.Tag() + ": " + url), ct).ConfigureAwait(false);

        FetchOutcome outcome = await ctx.Fetcher.FetchAsync(rf, ct: ct).ConfigureAwait(false);

        FetchResult result;
        switch (outcome)
        {
            case FetchOutcome.Ok ok:
                result = ok.Value;
                await writer.WriteAsync(new Stream.Trace(
                    $"{source.Tag()} returned {result.Body.Length} bytes"), ct).ConfigureAwait(false);
                break;
            case FetchOutcome.Err err:
            {
                // Retry once with a title-cased topic (a wiki article starts
                // upper-case). Only when the title-cased form differs; cap at 1.
                string titleCased = TitleCaseTopic(topic);
                if (!casingRetried && !string.Equals(titleCased, topic, StringComparison.Ordinal))
                {
                    await writer.WriteAsync(new Stream.Trace(
                        $"{source.Tag()} error: {err.Error.Message} — retrying as \"{titleCased}\""),
                        ct).ConfigureAwait(false);
                    // bindSubject is passed on so that the retried, title-cased search still binds
                    // knowledge to the original entity, not to the recased string.
                    return await RunTierCoreAsync(
                        source, titleCased, gapOrigin, ctx, writer, ct, casingRetried: true,
                        entitySubject: bindSubject)
                        .ConfigureAwait(false);
                }

                // Don't consume the gap — next ask retries. A failed fetch is
                // not a ran attempt, so the caller must not mark it attempted.
                await writer.WriteAsync(new Stream.Trace(
                    source.Tag() + " error: " + err.Error.Message + " (not stamped — next ask retries)"),
                    ct).ConfigureAwait(false);
                return false;
            }
            // Any outcome that is neither Ok nor Err is treated as not attempted.
            default:
                return false;
        }

        // Unwrap the pelbero envelope — hits[] arrive pre-cleaned.
        var hits = ResearchEnvelope.ExtractResearchHits(result.Body);
        await writer.WriteAsync(new Stream.Trace(
            $"{source.Tag()}: {hits.Count} hit(s) in response"), ct).ConfigureAwait(false);

        IReadOnlyList<(string HitUrl, string Markdown)> indexed;
        // When there are no structured hits, the fallback is the envelope's skim markdown under
        // the result URL. When both are empty, the tier ends up in the empty-response branch
        // below.
        if (hits.Count == 0)
        {
            string skim = ResearchEnvelope.ExtractSkimMarkdown(result.Body);
            indexed = skim.Length == 0
                ? Array.Empty<(string, string)>()
                : [(result.Url, skim)];
        }
        else
        {
            indexed = hits;
        }

        if (indexed.Count == 0)
        {
            // Gravity: this URL parsed to nothing — this session it cannot
            // satisfy anything, whoever asks. The empty answer still
            // returns true (the attempt stamps the ledger); this records the
            // URL's empty outcome.
            ctx.Qualification?.RecordUrlOutcome(url, 0, topic);
            await writer.WriteAsync(new Stream.Trace(
                $"{source.Tag()}: empty response for {url} — session-marked empty"),
                ct).ConfigureAwait(false);
            // An empty parse still counts as a real attempt and returns true, so the ledger stamps
            // the pair. A fetch error, by contrast, returns false so the next ask retries.
            return true;
        }

        // ── Per-hit processing → main loop ─────────────────────────────
        // Each hit is forwarded to the main-loop streaming consumer, which
        // gates and ingests as it arrives — pipelined with tiers still in
        // flight.
        var hitTasks = new List<Task>(indexed.Count);
        foreach (var (hitUrl, markdown) in indexed)
        {
            string capUrl = hitUrl;
            string capMd = markdown;
            // Every hit of a tier runs concurrently. WhenAll keeps this tier's task, and so the
            // channel completion, open until every hit has been written.
            hitTasks.Add(ProcessHitAsync(source, bindSubject, result.Topic, capUrl, capMd, ctx, writer, ct));
        }
        await Task.WhenAll(hitTasks).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Title-case a topic for the error casing retry: uppercase the first
    /// letter of every word that starts lower-case, leaving the rest alone.
    /// </summary>
    private static string TitleCaseTopic(string topic)
    {
        string[] parts = topic.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i].Length > 0 && char.IsLower(parts[i][0]))
            {
                // ToUpperInvariant keeps the retry independent of the current culture. The rest of
                // each word is left untouched.
                parts[i] = char.ToUpperInvariant(parts[i][0]) + parts[i][1..];
            }
        }
        return string.Join(' ', parts);
    }

    /// <summary>
    /// Process one hit body: extract subject, apply topic↔entity-URL guard,
    /// clean, then emit a body-cleared Hit for the main loop to ingest.
    /// </summary>
    private static async Task ProcessHitAsync(
        SourceKind source, string topic, string resultTopic, string hitUrl,
        string markdown, Context ctx, ChannelWriter<Stream> writer, CancellationToken ct)
    {
        await writer.WriteAsync(new Stream.Trace(
            $"{source.Tag()} hit {hitUrl}: md {markdown.Length} bytes"), ct).ConfigureAwait(false);

        // Derive the hit's subject. Prefer the URL slug; fall back to the topic
        // for slug-less engines surfacing an entity page directly (not a query).
        string? hitSubject = SubjectFromHitUrl.TryExtract(hitUrl);
        if (hitSubject is null)
        {
            // The fallback MUST be gated: without a slug we have no way to tell an
            // entity page (an acceptable subject fallback) from a sentence the
            // searcher echoed verbatim. "Bourbon", "Pere Marquette" are acceptable;
            // "A whiskey that originated in Taiwan" or "What type of character is
            // Rarity" are not — only one word, or two capitalised words, count as
            // an entity.
            string[] topicWords = topic.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Only single words, or two words that both start with an ASCII upper-case letter,
            // count as an entity. Three or more words are always treated as a query. For example,
            // "Pere Marquette" passes, and "pere marquette" is skipped.
            bool topicIsEntityShape = topicWords.Length switch
            {
                0 => false,
                1 => true,
                2 => Array.TrueForAll(
                    topicWords,
                    w => w.Length > 0 && char.IsAsciiLetterUpper(w[0])),
                _ => false,
            };
            if (topicIsEntityShape)
            {
                hitSubject = topic;
            }
            else
            {
                // No slug AND topic looks like a query. The search engine returned
                // this page by fuzzy-matching the query; its content is NOT
                // "about" the query.
                await writer.WriteAsync(new Stream.TopicIsQuerySkip(
                    source.Tag(), hitUrl, "\"" + topic + "\""), ct).ConfigureAwait(false);
                return;
            }
        }

        // Clean the body so the source-direct path gets the same normalization
        // as every other ingested surface.
        string part2Cleaned = ctx.Cleaner.Clean(source, markdown);

        // Respect the body's actual provenance; the hit URL itself names the page.
        SourceKind hitSkind = SourceKindInfer.Effective(source, hitUrl);
        // The timestamp is the time of processing, not the original fetch time. A cached hit
        // instead carries the page's stored FetchedAt.
        var part2Src = new Source(hitSkind, hitUrl, (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds());

        await writer.WriteAsync(new Stream.Hit(
            hitUrl, part2Cleaned, hitSubject!, part2Src, markdown.Length), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Short-circuit for the no-network branch. Reads one cached page for the
    /// source's canonical URL of the topic from the research cache.
    /// Returns <c>null</c> when the source has no canonical URL, the page is
    /// not cached, or the cached page is older than the source's cache TTL.
    /// </summary>
    public static (string Url, string Text, ulong FetchedAt)? TryCachedPage(
        SourceKind source, string topic, ulong nowUnix, string? cacheRoot = null)
    {
        ArgumentNullException.ThrowIfNull(topic);
        string? url = IngestHelpers.CanonicalSourceUrl(source, topic);
        if (url is null) return null;
        var page = IngestHelpers.ReadResearchCache(url, cacheRoot);
        if (page is null) return null;

        ulong ttl = source.CacheTtlSeconds();
        // ulong.MaxValue marks a source whose cached pages never expire. The nowUnix > FetchedAt
        // guard keeps the unsigned subtraction from wrapping when a page's timestamp is ahead of
        // the clock; such a page is treated as fresh. Example: FetchedAt 1000, now 5000, ttl 3600
        // gives an age of 4000, which is past the TTL, so the result is null.
        if (ttl != ulong.MaxValue
            && nowUnix > page.FetchedAt
            && nowUnix - page.FetchedAt > ttl)
        {
            return null;
        }
        return (url, page.Text, page.FetchedAt);
    }
}
