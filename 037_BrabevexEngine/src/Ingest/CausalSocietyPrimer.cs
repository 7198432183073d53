/*
 * Declares economy, conflict and governance causal instances through the shared curated-primer
 * path. CausalPrimer.DomainSeeds runs it fourth, after ecology, and a rejection here stops
 * technology and psychology. When ingestion succeeds and a grammar sink is set, the corpus's
 * induced constituent grammar is handed to that sink.
 */
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Ingest;

/// <summary>Bootstrap primer — Causation Society. Economy, conflict, and governance cause-and-effect,
/// declared-upstream (the CausalPrimer convention): each corpus line is one declared instance of the causal template.</summary>
public static class CausalSocietyPrimer
{
    /// <summary>
    /// Provenance identifier for every fact from this corpus.
    /// </summary>
    public const string SourceUrl = "https://curated.example/causal-society-v1";

    /// <summary>
    /// Prepositions vary more here than in the other domains (for, of, among, from, on), and "the
    /// hunger" keeps a determiner in the effect slot. Effects chain into causes, for example
    /// unemployment to poverty to hunger, and inequality to unrest to instability to capital
    /// flight.
    /// </summary>
    public const string Corpus =
        "Investment causes growth in the economy. "
        + "Education causes opportunity for young people. "
        + "Inflation causes hardship for poor families. "
        + "Poverty causes the hunger in many regions. "
        + "War causes displacement of whole families. "
        + "Debt causes stress for many households. "
        + "Corruption causes distrust in government. "
        + "Automation causes unemployment in some industries. "
        + "Unemployment causes poverty in many households. "
        + "Shortages cause inflation in the market. "
        + "Propaganda causes division among ordinary citizens. "
        + "Censorship causes ignorance among ordinary citizens. "
        + "Tax cuts produce growth in small businesses. "
        + "Regulation triggers compliance in large firms. "
        + "Sanctions cause shortages in import markets. "
        + "Trade causes prosperity in open ports. "
        + "Crime causes fear in quiet neighborhoods. "
        + "Policing produces safety in busy cities. "
        + "Discrimination causes inequality in many workplaces. "
        + "Inequality causes unrest in poor districts. "
        + "Unrest causes instability in weak governments. "
        + "Instability causes capital flight from nervous investors. "
        + "Bribery causes unfairness in public contracts. "
        + "Fair courts produce trust in the legal system. "
        + "Literacy causes participation in civic life. "
        + "Participation produces accountability in local government. "
        + "Refugee flows cause pressure on border towns. "
        + "Aid produces relief in famine zones.";

    /// <summary>
    /// Subject "Causal society"; fetchedAt becomes the Source timestamp, and the outcome, including
    /// a rejection, goes back unchanged.
    /// </summary>
    public static IngestOutcome Seed(ArticleIngester.ResearchContext ctx, ulong fetchedAt) =>
        CuratedPrimerSeed.Seed(ctx, Corpus, SourceUrl, "Causal society", fetchedAt);
}
