/*
 * Declares body, disease and treatment causal instances through the shared curated-primer path.
 * CausalPrimer.DomainSeeds runs it second, right after earth, so a rejection here skips ecology,
 * society, technology and psychology. When the context has a grammar sink, as in
 * BasePrimerGrammar.Build, the grammar induced from this corpus is handed to that sink once
 * ingestion succeeds.
 */
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Ingest;

/// <summary>Bootstrap primer — Causation Health. Body, disease, and treatment cause-and-effect,
/// declared-upstream (the CausalPrimer convention): each corpus line is one declared instance of the causal template.</summary>
public static class CausalHealthPrimer
{
    /// <summary>
    /// Provenance identifier given to the Curated source this corpus is ingested under.
    /// </summary>
    public const string SourceUrl = "https://curated.example/causal-health-v1";

    /// <summary>
    /// The place slot is not always locative: "against" and "over" also appear. Effects chain into
    /// later causes, for example infection to inflammation to swelling, and smoking to lung damage
    /// to breathlessness. The closing lines vary the verb with produces, generates, triggers and
    /// induces.
    /// </summary>
    public const string Corpus =
        "Pathogens cause infection in the body. "
        + "Bacteria cause infection in open wounds. "
        + "Viruses cause epidemics in dense populations. "
        + "Viruses cause colds in school children. "
        + "Infection causes fever in patients. "
        + "Infection causes inflammation in the affected tissue. "
        + "Inflammation causes swelling in the local area. "
        + "Allergens cause inflammation in the airways. "
        + "Pollen causes sneezing in allergic people. "
        + "Cigarettes cause cancer in heavy smokers. "
        + "Smoking causes cancer in heavy users. "
        + "Smoking causes lung damage in heavy users. "
        + "Lung damage causes breathlessness in many patients. "
        + "Smog causes asthma in crowded cities. "
        + "Radiation causes mutations in living cells. "
        + "Mutations cause variation in wild populations. "
        + "Variation causes adaptation over many generations. "
        + "Malnutrition causes weakness in young children. "
        + "Dehydration causes cramps in weary athletes. "
        + "Alcohol causes dehydration in party guests. "
        + "Obesity causes diabetes in some adults. "
        + "Diabetes causes blindness in some patients. "
        + "Lack of sleep causes fatigue in busy workers. "
        + "Fatigue causes mistakes in tired drivers. "
        + "Vaccination causes immunity against disease. "
        + "Immunity produces protection against infection. "
        + "Exercise generates strength in young athletes. "
        + "Strength produces endurance in trained runners. "
        + "Surgery triggers recovery in injured patients. "
        + "Antibiotics induce healing in bacterial cases.";

    /// <summary>
    /// Subject "Causal health"; fetchedAt goes into the Source, and the outcome, including a
    /// rejection, is returned as is.
    /// </summary>
    public static IngestOutcome Seed(ArticleIngester.ResearchContext ctx, ulong fetchedAt) =>
        CuratedPrimerSeed.Seed(ctx, Corpus, SourceUrl, "Causal health", fetchedAt);
}
