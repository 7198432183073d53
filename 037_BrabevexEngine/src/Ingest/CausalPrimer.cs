using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Ingest;

/// <summary>
/// Bootstrap primer — CORE CAUSATION. Seeds every domain causation primer (earth, health,
/// ecology, society, technology, psychology) as one bootstrap tier, in order. Each domain's corpus
/// declares instances of the causal template "A causes B on C"; a rejection stops the tier and is
/// returned.
/// </summary>
public static class CausalPrimer
{
    /// <summary>
    /// This URI is declared here, but Seed passes it to no ingest; each domain records its own.
    /// </summary>
    public const string SourceUrl = "https://curated.example/causal-core-v1";

    /// <summary>Declare all domain causation primers as one bootstrap tier.</summary>
    public static IngestOutcome Seed(ArticleIngester.ResearchContext ctx, ulong fetchedAt)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // The first seed runs outside the loop so that result is always assigned; an empty list
        // would throw here.
        var result = DomainSeeds[0](ctx, fetchedAt);
        if (result is IngestOutcome.Rejected) return result;
        // Stops at the first rejection; domains after it are not seeded.
        for (var i = 1; i < DomainSeeds.Count; i++)
        {
            result = DomainSeeds[i](ctx, fetchedAt);
            if (result is IngestOutcome.Rejected) return result;
        }
        // On success the last domain's outcome stands for the whole tier.
        return result;
    }

    /// <summary>
    /// Domain causation primers seeded in tier order. Adding a domain means adding its class + corpus
    /// and its seed here.
    /// </summary>
    public static IReadOnlyList<Func<ArticleIngester.ResearchContext, ulong, IngestOutcome>> DomainSeeds { get; } =
        [
            CausalEarthPrimer.Seed,
            CausalHealthPrimer.Seed,
            CausalEcologyPrimer.Seed,
            CausalSocietyPrimer.Seed,
            CausalTechnologyPrimer.Seed,
            CausalPsychologyPrimer.Seed,
        ];
}
