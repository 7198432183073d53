/*
 * Declares computing and engineering causal instances through the shared curated-primer path.
 * CausalPrimer.DomainSeeds runs it fifth, so a rejection here prevents only the psychology seed.
 * When a grammar sink is present, the grammar induced from the corpus is handed to it after a
 * successful ingest.
 */
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Ingest;

/// <summary>Bootstrap primer — Causation Technology. Computing and engineering cause-and-effect,
/// declared-upstream (the CausalPrimer convention): each corpus line is one declared instance of the causal template.</summary>
public static class CausalTechnologyPrimer
{
    /// <summary>
    /// Provenance identifier attached to this corpus's Curated source.
    /// </summary>
    public const string SourceUrl = "https://curated.example/causal-technology-v1";

    /// <summary>
    /// Effects chain into causes, for example bugs to failures to downtime to losses, and corrosion
    /// to leaks to contamination. Triggers, produces and generates vary the causal verb on a few
    /// lines.
    /// </summary>
    public const string Corpus =
        "Malware causes crashes on old computers. "
        + "Bugs cause failures in new software releases. "
        + "Failures cause downtime in busy servers. "
        + "Downtime causes losses for online retailers. "
        + "Overheating causes shutdowns in gaming laptops. "
        + "Dust causes overheating in desktop machines. "
        + "Power surges cause damage to home electronics. "
        + "Corrosion causes leaks in old pipelines. "
        + "Leaks cause contamination in nearby rivers. "
        + "Fatigue causes cracks in aging bridges. "
        + "Cracks cause collapse in neglected structures. "
        + "Neglect causes rust on exposed steel beams. "
        + "Rust causes weakness in support columns. "
        + "Overload causes failure in power grids. "
        + "Failure causes blackouts in large cities. "
        + "Spam causes congestion in email servers. "
        + "Congestion causes delays in packet networks. "
        + "Updates trigger reboots on office workstations. "
        + "Reboots cause interruption in live broadcasts. "
        + "Encryption produces privacy for online shoppers. "
        + "Automation generates efficiency in modern factories. "
        + "Efficiency produces savings for manufacturing firms. "
        + "Innovation causes disruption in legacy industries. "
        + "Disruption causes layoffs in declining sectors.";

    /// <summary>
    /// Subject "Causal technology"; the ingest outcome is returned unchanged.
    /// </summary>
    public static IngestOutcome Seed(ArticleIngester.ResearchContext ctx, ulong fetchedAt) =>
        CuratedPrimerSeed.Seed(ctx, Corpus, SourceUrl, "Causal technology", fetchedAt);
}
