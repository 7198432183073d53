using static Brabevex.Engine.Ingest.CuratedPrimerSeed;

namespace Brabevex.Engine.Ingest;

/// <summary>
/// Curated static prose that seeds profession taxonomy edges: scientist-is-A, scholar-is-A,
/// artist-is-A, writer-is-A, engineer-is-A, physician-is-A, leader-is-A, plus the
/// canonical profession leaves under each (chemist, biologist, mathematician under
/// scientist; philosopher, historian, economist under scholar; poet, novelist under
/// writer; etc.). Same mechanism as <see cref="TaxonomyLifePrimer"/> and
/// <see cref="TaxonomySciencePrimer"/>: hand-authored sources accepted via
/// <see cref="CuratedPrimerSeed"/>, walked through <see cref="ArticleIngester.IngestText"/>,
/// surfacing as Article records via the normal grammar surface path.
///
/// Purpose: give queries such as "What is a poet?" a role-domain IsA edge that the
/// curated sentences corroborate directly, instead of relying on unrelated articles that
/// mention the role only in passing.
/// </summary>
public static class TaxonomyRolePrimer
{
    /// <summary>
    /// Separate source identity per domain, so the role corpus is keyed on its own and not shared
    /// with the other taxonomy primers.
    /// </summary>
    public const string SourceUrl = "https://curated.elvitia/taxonomy-role-v1";

    /// <summary>
    /// Same wrapper shape as the sibling primers, so this method can sit in the bootstrap delegate
    /// list.
    /// </summary>
    public static IngestOutcome Seed(ArticleIngester.ResearchContext ctx, ulong fetchedAt) =>
        CuratedPrimerSeed.Seed(ctx, Corpus, SourceUrl, "Taxonomy role", fetchedAt);

    /// <summary>
    /// Every leaf uses "A X is a Y who ..." with Y one of the top-level roles above, so a two-step
    /// IsA chain such as poet to writer to person forms. Sentences end in a period and space
    /// because the strings are joined with no separator; the last real line has no trailing space
    /// and the empty string only closes the chain.
    /// </summary>
    public const string Corpus =
        // Top-level roles
        "A scientist is a person who studies the natural world through careful experiment and evidence. " +
        "A scholar is a person who studies a field of knowledge in deep academic detail. " +
        "An artist is a person who creates works of beauty, expression, or meaning for others. " +
        "A writer is a person who composes books, articles, or other texts for readers. " +
        "An engineer is a person who designs and builds machines, structures, or systems. " +
        "A physician is a person who treats illness and cares for the health of patients. " +
        "A leader is a person who guides a group, movement, or nation toward a shared goal. " +
        // Scientist leaves
        "A physicist is a scientist who studies matter and energy. " +
        "A chemist is a scientist who studies substances in the laboratory. " +
        "A biologist is a scientist who studies living organisms. " +
        "An astronomer is a scientist who studies stars and planets. " +
        "A geologist is a scientist who studies rocks and minerals. " +
        "A mathematician is a scientist who studies numbers and abstract structure. " +
        "A naturalist is a scientist who observes plants and animals outdoors. " +
        "A physiologist is a scientist who studies how living bodies function. " +
        "A zoologist is a scientist who studies animals and animal behavior. " +
        "A botanist is a scientist who studies plants and plant life. " +
        "A geneticist is a scientist who studies genes and heredity. " +
        // Scholar leaves
        "A philosopher is a scholar who studies knowledge, reason, and ethics. " +
        "A historian is a scholar who studies and records past events. " +
        "An economist is a scholar who studies wealth, trade, and resources. " +
        "A theologian is a scholar who studies religion and doctrine. " +
        "A linguist is a scholar who studies language structure. " +
        // Writer leaves
        "A poet is a writer who composes verse with rhythm and image. " +
        "A novelist is a writer who composes long works of fiction. " +
        // Artist leaves
        "A composer is an artist who writes original music. " +
        "A painter is an artist who creates images with color on canvas. " +
        // Person generics
        "An inventor is a person who creates new devices or methods. " +
        "An architect is a person who designs buildings for construction. " +
        "A teacher is a person who helps students learn knowledge and skills. " +
        "A diplomat is a person who represents a nation among other states. " +
        "A lawyer is a person who advises clients under the law. " +
        // Leader leaves
        "A politician is a leader who holds or seeks public office. " +
        "A statesman is a leader who guides a nation with long experience. " +
        // Taxonomic determiner patterns: universal forms (`All X are Y`, `Every X is a Y`)
        // anchor the IsA edge against high-frequency repetition in unrelated context.
        "All physicists are scientists who study matter and energy. " +
        "All chemists are scientists who study substances in the laboratory. " +
        "All biologists are scientists who study living organisms. " +
        "Every scientist is a person who seeks evidence about the natural world." +
        "";
}
