using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Ingest;

/// <summary>Recompile the brain's triple layer from the STORED SOURCES: the article cache holds
/// each source's page; this replays it through the current pipeline, so the accumulated triples
/// become what the CURRENT extraction produces — no re-fetching.</summary>
public static class BrainRebuild
{
    /// <summary>Rebuilds the triple layer from cached sources. <see cref="SourcesRebuilt"/> 0 with
    /// <see cref="Rebuilt"/> false = nothing cached, or a source lacks its cache; nothing reset.</summary>
    public sealed record Result(bool Rebuilt, int SourcesRebuilt, int SourcesMissingCache);

    public static Result RebuildFactsFromCache(ArticleIngester.ResearchContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        // Gather first: re-ingesting appends, so iterating the living log would shift under us.
        var pages = new List<(string Source, string Subject, string Text, ulong FetchedAt)>();
        // Counts distinct sources with no cached page; any such source stops the rebuild, since
        // clearing the article log below would lose it.
        var missing = 0;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var article in ctx.Articles.All)
        {
            // Sources can appear several times in the log; only the first record supplies the
            // subject.
            if (!seen.Add(article.Source)) continue; // one record per source
            var cached = IngestHelpers.ReadResearchCache(article.Source, ctx.CacheRoot);
            if (cached is null) { missing++; continue; }
            // The subject is stored as display text because the entities behind it are cleared
            // before replay.
            pages.Add((article.Source, ctx.Vocab.Display(article.Subject.SurfaceId), cached.Text, cached.FetchedAt));
        }

        // With nothing cached, or a source without its cache, the stores are left untouched so a
        // rebuild never wipes facts it cannot restore.
        if (pages.Count == 0 || missing > 0) return new Result(false, 0, missing);

        // Reset the learned layers; the vocabulary and grammar survive. Triples and entities are
        // derived, articles re-recorded.
        ctx.GrammarTriples.Clear();
        // Entities and articles are cleared because replay re-creates them; keeping them would
        // duplicate records.
        ctx.Entities.Clear();
        ctx.Articles.Clear();
        // These stores are optional in the context, hence the null-conditional clears.
        ctx.FactStrengths?.Clear();
        ctx.Quantities?.Clear();

        var rebuilt = 0;
        // Replay keeps the gathered order, which follows the original article log.
        foreach (var (source, subject, text, fetchedAt) in pages)
        {
            // The original fetch time is reused so provenance matches the first ingest.
            var src = new Source(SourceKindInfer.FromUrl(source), source, fetchedAt);
            // Only Ingested counts; other outcomes are neither counted nor reported as missing.
            if (ArticleIngester.IngestPreparedResearchMarkdown(
                    ctx, text, source, subject, src, ExtractionBackend.Dependency) is IngestOutcome.Ingested)
                rebuilt++;
        }

        return new Result(true, rebuilt, missing);
    }
}
