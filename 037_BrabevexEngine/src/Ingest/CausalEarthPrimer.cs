using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Ingest;

/// <summary>
/// Bootstrap primer — CORE CAUSATION, Earth layer. Each corpus sentence is one declared instance
/// of the causal template "A causes B on C": a causal verb between two noun arguments and a
/// prepositional place. The corpus goes through the same ingest pipeline as researched text,
/// with the primer's URI as its provenance, so the declaration stays inspectable and
/// re-ingestible.
/// </summary>
public static class CausalEarthPrimer
{
    /// <summary>
    /// The URI is the provenance of every fact this corpus yields; changing it makes rebuilt facts
    /// look like a different source.
    /// </summary>
    public const string SourceUrl = "https://curated.example/causal-earth-v1";

    /// <summary>
    /// Each sentence should keep the shape cause, causal verb, effect, preposition, place, with a
    /// period and trailing space so splitting yields one instance per sentence. Verbs besides
    /// "cause" (produce, trigger, induce, generate) widen the causal verb set. Repeated causes such
    /// as Drought or Earthquakes give one subject several effects.
    /// </summary>
    public const string Corpus =
        "Friction causes abrasion on rough surfaces. "
        + "Gravity causes tides in the ocean. "
        + "Humidity causes condensation on cold glass. "
        + "Acid causes corrosion on bare metal. "
        + "Heat causes expansion in metal rails. "
        + "Cold causes contraction in wooden beams. "
        + "Lightning causes fires in dry forests. "
        + "Wind causes erosion on exposed cliffs. "
        + "Rainfall causes erosion on bare soil. "
        + "Floods cause damage to low farms. "
        + "Drought causes famine in dry regions. "
        + "Drought causes wildfires in dry forests. "
        + "Famine causes migration across borders. "
        + "Earthquakes cause tsunamis along the coast. "
        + "Earthquakes cause damage to old buildings. "
        + "Volcanoes cause ashfall over nearby towns. "
        + "Volcanoes produce lava on active slopes. "
        + "Erosion causes the landslides on steep slopes. "
        + "Deforestation causes erosion on bare hills. "
        + "Glaciers cause valleys in high mountains. "
        + "Melting ice causes flooding in coastal towns. "
        + "Storms cause blackouts in rural counties. "
        + "Hail causes dents on parked cars. "
        + "Fog causes delays at busy airports. "
        + "Sunlight causes sunburn on exposed skin. "
        + "Ultraviolet radiation causes mutations in skin cells. "
        + "Pressure changes trigger headaches in sensitive people. "
        + "Magnetism induces currents in copper wires. "
        + "Friction generates heat in moving parts.";

    /// <summary>
    /// "Causal earth" is the subject label the ingest records for this batch.
    /// </summary>
    public static IngestOutcome Seed(ArticleIngester.ResearchContext ctx, ulong fetchedAt) =>
        CuratedPrimerSeed.Seed(ctx, Corpus, SourceUrl, "Causal earth", fetchedAt);
}
