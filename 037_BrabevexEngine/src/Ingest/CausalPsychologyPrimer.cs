/*
 * Declares mind, emotion and behavior causal instances through the shared curated-primer path. As
 * the last entry in CausalPrimer.DomainSeeds, its outcome becomes CausalPrimer.Seed's result
 * whenever no earlier domain is rejected. Its induced grammar reaches the context's grammar sink
 * only when ingestion succeeds.
 */
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Ingest;

/// <summary>Bootstrap primer — Causation Psychology. Mind, emotion, and behavior cause-and-effect,
/// declared-upstream (the CausalPrimer convention): each corpus line is one declared instance of the causal template.</summary>
public static class CausalPsychologyPrimer
{
    /// <summary>
    /// Provenance identifier recorded for this corpus; it must be non-empty.
    /// </summary>
    public const string SourceUrl = "https://curated.example/causal-psychology-v1";

    /// <summary>
    /// Chains run across lines, for example motivation to persistence to mastery, and conflict to
    /// tension to arguments to resentment to distance. Produces and generates stand in for causes
    /// on some lines.
    /// </summary>
    public const string Corpus =
        "Stress causes anxiety in many people. "
        + "Isolation causes loneliness in many people. "
        + "Loneliness causes depression in some adults. "
        + "Trauma causes anxiety in many survivors. "
        + "Encouragement causes confidence in young students. "
        + "Praise produces motivation in diligent pupils. "
        + "Motivation causes persistence in difficult tasks. "
        + "Persistence produces mastery in skilled crafts. "
        + "Boredom causes distraction in restless children. "
        + "Distraction causes mistakes in classroom tests. "
        + "Fear causes hesitation in new climbers. "
        + "Hesitation causes missed chances in job interviews. "
        + "Rejection causes sadness in sensitive teens. "
        + "Sadness causes withdrawal in grieving friends. "
        + "Conflict causes tension in married couples. "
        + "Tension causes arguments in tired households. "
        + "Arguments cause resentment in bitter partners. "
        + "Resentment causes distance in strained families. "
        + "Trust produces cooperation in work teams. "
        + "Cooperation generates success in group projects. "
        + "Success causes pride in proud athletes. "
        + "Failure causes doubt in anxious students. "
        + "Doubt causes procrastination in busy writers. "
        + "Practice produces fluency in language learners. "
        + "Fluency generates confidence in public speakers.";

    /// <summary>
    /// Subject "Causal psychology"; the ingest outcome is returned unchanged.
    /// </summary>
    public static IngestOutcome Seed(ArticleIngester.ResearchContext ctx, ulong fetchedAt) =>
        CuratedPrimerSeed.Seed(ctx, Corpus, SourceUrl, "Causal psychology", fetchedAt);
}
