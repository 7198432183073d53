using static Brabevex.Engine.Ingest.CuratedPrimerSeed;

namespace Brabevex.Engine.Ingest;

/// <summary>
/// Entry point for seeding the five taxonomy primers that underlie the engine's general
/// world knowledge: geometry (shape-is-A, has-side, color), life (bird-is-A, people-do),
/// science (planet-is-A, state-is, composition), role (scientist-is-A), and places
/// (capital-in-country, continent-is-A). The per-domain split keeps each primer's prose
/// readable at the same scale as <see cref="TaxonomyGeometryPrimer"/> and
/// <see cref="TaxonomyLifePrimer"/>.
///
/// Bootstrapping a fresh substrate (a new user or a cold machine) must be able to
/// answer basic definition questions without any external corpus. Encyclopedic ingest
/// (Gutenberg, Tatoeba, Wiktionary) goes after these entries land; the substrate then
/// refines what's already there rather than starting cold.
/// </summary>
public static class TaxonomyPrimer
{
    /// <summary>
    /// Backward-compat source URL for existing callers that reference
    /// <c>TaxonomyPrimer.SourceUrl</c>.
    /// </summary>
    public const string SourceUrl = "https://curated.elvitia/taxonomy-core-v1";

    /// <summary>Seeds the geometry, life, science, role, and places primers in sequence.</summary>
    public static IngestOutcome Seed(ArticleIngester.ResearchContext ctx, ulong fetchedAt)
    {
        // Checked once here so a null context fails before any domain seed runs, rather than
        // inside the first primer.
        ArgumentNullException.ThrowIfNull(ctx);
        // Sequential pass. The first per-domain rejection stops the whole bootstrap and is
        // returned as-is, so the rejection still describes which inner corpus failed.
        IngestOutcome outcome = DomainSeeds[0](ctx, fetchedAt);
        // The first seed runs outside the loop so the result is always a real outcome; an empty
        // list would throw on index zero here instead of returning.
        if (outcome is IngestOutcome.Rejected) return outcome;
        // Order matters: later primers lean on concepts the earlier ones ground, so a new seed
        // goes into the list, not into this loop.
        for (var i = 1; i < DomainSeeds.Count; i++)
        {
            // A rejected domain returns at once, leaving the earlier domains already in the store;
            // nothing rolls them back.
            outcome = DomainSeeds[i](ctx, fetchedAt);
            if (outcome is IngestOutcome.Rejected) return outcome;
        }
        // On success only the last domain's outcome comes back, so callers see the places result,
        // not a sum over all five.
        return outcome;
    }

    /// <summary>
    /// Canonical list of per-domain taxonomy seeds, in the order they should be applied at
    /// bootstrap: geometry → life → science → role → places. Callers should iterate this
    /// list rather than re-listing the seeds inline.
    ///
    /// Geometry grounds space concepts (shape, side, color) before life uses them as
    /// taxonomy attributes; science anchors the physical universe; role anchors who does
    /// the work; places grounds the world geography.
    /// </summary>
    public static IReadOnlyList<Func<ArticleIngester.ResearchContext, ulong, IngestOutcome>> DomainSeeds { get; } =
    [
        TaxonomyGeometryPrimer.Seed,
        TaxonomyLifePrimer.Seed,
        TaxonomySciencePrimer.Seed,
        TaxonomyRolePrimer.Seed,
        TaxonomyPlacesPrimer.Seed,
    ];
}
