namespace Brabevex.Engine.Ingest;

/// <summary>The bootstrap primers as ONE, on first boot, in dependency order: the taxonomy primer
/// seeds the core first, then the causal primers. A rejection stops the sequence and is
/// returned.</summary>
public static class BootstrapPrimers
{
    public static IngestOutcome SeedAll(ArticleIngester.ResearchContext ctx, ulong fetchedAt)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        // Taxonomy goes first because the causal primers build on the core it seeds.
        var taxonomy = TaxonomyPrimer.Seed(ctx, fetchedAt);
        // Only a rejection stops the run; any other outcome lets the causal tier proceed.
        if (taxonomy is IngestOutcome.Rejected) return taxonomy;

        // The causal tier's outcome becomes the result, so a successful taxonomy outcome is not
        // reported.
        return CausalPrimer.Seed(ctx, fetchedAt);
    }
}
