using Brabevex.Engine.Grammar.Generation;
using Brabevex.Engine.Grammar.Induction;
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Ingest;

/// <summary>A curated primer sentence batch: the SAME pipeline real research uses,
/// so every fact carries real provenance (the URI names the primer) and stays re-ingestible.
/// When the batch is ingested and a grammar sink is present, the corpus's constituent grammar is
/// induced and handed to it. Rejections propagate from ingest unchanged.</summary>
internal static class CuratedPrimerSeed
{
    public static IngestOutcome Seed(
        ArticleIngester.ResearchContext ctx,
        string corpus,
        string sourceUrl,
        string subject,
        ulong fetchedAt)
    {
        // Empty strings are rejected as well as null, since an empty corpus or URI cannot form a
        // source.
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentException.ThrowIfNullOrEmpty(corpus);
        ArgumentException.ThrowIfNullOrEmpty(sourceUrl);
        ArgumentException.ThrowIfNullOrEmpty(subject);

        // Primer kind distinguishes curated facts from researched ones under the same pipeline.
        var source = new Source(SourceKind.Curated, sourceUrl, fetchedAt);
        var result = ArticleIngester.IngestResearchMarkdown(
            ctx, corpus, sourceUrl, subject, source, ExtractionBackend.Dependency);

        // Grammar is induced only for an Ingested batch, so a rejected corpus adds no grammar
        // either.
        if (ctx.OnConstituentGrammar is not null && result is IngestOutcome.Ingested)
        {
            var primerGrammar = SubstrateSentenceComposer.InduceFrom(
                ctx.Language.SplitSentences(corpus), ctx.Language);
            // An empty grammar is not passed on, so the sink never sees a no-op merge.
            if (primerGrammar.Rules.Count > 0)
                ctx.OnConstituentGrammar(primerGrammar);
        }

        return result;
    }
}
