/*
 * Declares living-world causal instances through the shared curated-primer path.
 * CausalPrimer.DomainSeeds runs this seed third, after earth and health, and a rejection here
 * stops the society, technology and psychology seeds. Through BootstrapPrimers.SeedAll in
 * BasePrimerGrammar.Build, the grammar induced from this corpus is merged into the base form
 * grammar.
 */
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Ingest;

/// <summary>Bootstrap primer — Causation Ecology. Living-world cause-and-effect,
/// declared-upstream (the CausalPrimer convention): each corpus line is one declared instance of the causal template.</summary>
public static class CausalEcologyPrimer
{
    /// <summary>
    /// Provenance recorded on every fact this corpus yields; each causal domain has its own URI.
    /// </summary>
    public const string SourceUrl = "https://curated.example/causal-ecology-v1";

    /// <summary>
    /// Several effects return as causes on later lines (warming, melting, flooding, salinity, crop
    /// loss), so the same noun fills both argument slots. A few lines use produces or generates
    /// instead of causes.
    /// </summary>
    public const string Corpus =
        "Predators cause decline in prey numbers. "
        + "Overfishing causes scarcity in coastal waters. "
        + "Pesticides cause extinction among pollinator species. "
        + "Pollinator loss causes crop failure on small farms. "
        + "Cattle cause desertification on open plains. "
        + "Desertification causes migration across the region. "
        + "Deforestation causes habitat loss in tropical forests. "
        + "Habitat loss causes extinction among rare species. "
        + "Invasive species cause decline among native birds. "
        + "Algae blooms cause oxygen loss in shallow lakes. "
        + "Oxygen loss causes fish kills in warm summers. "
        + "Greenhouse gases cause warming in the lower atmosphere. "
        + "Warming causes melting in polar ice caps. "
        + "Melting causes flooding in coastal deltas. "
        + "Flooding causes salinity in nearby fields. "
        + "Salinity causes crop loss on coastal farms. "
        + "Drought causes crop failure in arid valleys. "
        + "Crop failure causes hunger in rural villages. "
        + "Fertilizer runoff causes algae blooms in quiet bays. "
        + "Plastic waste causes harm to marine animals. "
        + "Oil spills cause damage to coastal wetlands. "
        + "Noise pollution causes stress in wild whales. "
        + "Light pollution causes confusion in nesting turtles. "
        + "Reforestation produces habitat for native birds. "
        + "Conservation generates recovery in endangered species.";

    /// <summary>
    /// Passes the subject label "Causal ecology"; the outcome goes back to CausalPrimer.Seed
    /// unchanged.
    /// </summary>
    public static IngestOutcome Seed(ArticleIngester.ResearchContext ctx, ulong fetchedAt) =>
        CuratedPrimerSeed.Seed(ctx, Corpus, SourceUrl, "Causal ecology", fetchedAt);
}
