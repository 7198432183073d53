using static Brabevex.Engine.Ingest.CuratedPrimerSeed;

namespace Brabevex.Engine.Ingest;

/// <summary>
/// Curated static prose that seeds science taxonomy edges: planet-is-A, star-is-A,
/// comet / asteroid-is-A, planet / moon / sun-part-of, atom / proton / molecule-part-of,
/// element-has-state progressions ("water is liquid at standard temperature"),
/// physical-quantity-is-A relations for common laws ("gravity is a force"). Same
/// mechanism as <see cref="TaxonomyGeometryPrimer"/> and <see cref="TaxonomyLifePrimer"/>:
/// hand-authored sources accepted via <see cref="CuratedPrimerSeed"/>, walked through
/// <see cref="ArticleIngester.IngestText"/>, surfacing as Article records via the normal
/// grammar surface path.
///
/// Science taxonomy needs to land alongside the geometry / life primers so questions like
/// "what is a planet?" or "what is water?" return the right kind of edge direct, the way
/// "what is a robin?" already surfaces "robin is A bird" off the life primer.
/// </summary>
public static class TaxonomySciencePrimer
{
    /// <summary>
    /// Distinct identity for the science corpus; editing the prose without changing this value is
    /// still keyed to the same source.
    /// </summary>
    public const string SourceUrl = "https://curated.elvitia/taxonomy-science-v1";

    /// <summary>
    /// Same delegate shape as the other taxonomy primers, so it can be listed with them.
    /// </summary>
    public static IngestOutcome Seed(ArticleIngester.ResearchContext ctx, ulong fetchedAt) =>
        CuratedPrimerSeed.Seed(ctx, Corpus, SourceUrl, "Taxonomy science", fetchedAt);

    /// <summary>
    /// Subjects come either bare ("Mars", "Water") or with an article ("A planet"), so both proper
    /// nouns and class nouns get IsA edges. The two "Water is ..." lines give one subject both a
    /// class ("compound") and a state ("liquid"), and the "wet" line adds a predicate-style
    /// attribute. Fragments join with no separator, so each must end in its own space.
    /// </summary>
    public const string Corpus =
        // Planet roster
        "The earth is a planet that orbits the sun and supports life on its surface. " +
        "Mars is a planet with a thin atmosphere and red dust on its rocky surface. " +
        "Venus is a planet with a thick atmosphere and extreme heat on its surface. " +
        "Jupiter is a planet made mostly of hydrogen and helium gas in deep layers. " +
        "Saturn is a planet with bright rings made of ice and rock in orbit around it. " +
        // Generic class anchors
        "A planet is a celestial body that orbits a star and is massive enough to be round. " +
        "A star is a celestial body that produces light and heat through nuclear fusion. " +
        "A comet is a celestial body made of ice and dust that develops a tail near the sun. " +
        "An asteroid is a celestial body made of rock and metal in orbit around the sun. " +
        "The sun is a star at the center of the solar system and the source of daylight. " +
        "The moon is a satellite that orbits the earth and reflects sunlight to the ground. " +
        "A satellite is a celestial body that orbits a planet or another larger body in space. " +
        // Atoms and molecules
        "An atom is a particle that forms the basic unit of ordinary chemical matter. " +
        "A proton is a particle with positive charge found in the nucleus of an atom. " +
        "A neutron is a particle with no charge found in the nucleus of an atom. " +
        "An electron is a particle with negative charge that orbits the nucleus of an atom. " +
        "A molecule is a chemical unit made of two or more atoms bonded together in a group. " +
        "Water is a chemical compound made of hydrogen and oxygen atoms bonded in fixed ratio. " +
        "Water is a liquid at standard temperature and pressure under ordinary conditions. " +
        // Predicate-shaped attribute
        "Water is wet under ordinary conditions at room temperature and pressure. " +
        "Salt is a chemical compound made of sodium and chlorine ions in a crystal lattice. " +
        "Oxygen is an element listed in the periodic table with eight protons in each atom. " +
        "Carbon is an element listed in the periodic table with six protons in each atom. " +
        "Iron is an element listed in the periodic table with twenty-six protons in each atom. " +
        "Gold is an element listed in the periodic table with seventy-nine protons in each atom. " +
        "Hydrogen is an element listed in the periodic table with one proton in each atom. " +
        // Physical forces and phenomena
        "Gravity is a physical force that attracts masses toward one another across distance. " +
        "Friction is a physical force that resists sliding motion between surfaces in contact. " +
        "Magnetism is a physical force that attracts or repels certain metals and charged particles. " +
        "Electricity is a physical phenomenon involving the flow of charged particles through matter. " +
        "Light is a physical phenomenon that travels as waves and can be seen by the human eye. " +
        "Sound is a physical phenomenon that travels as pressure waves through air or other media." +
        "";
}
