using static Brabevex.Engine.Ingest.CuratedPrimerSeed;

namespace Brabevex.Engine.Ingest;

/// <summary>
/// Curated static prose that seeds common world-place taxonomy edges: capital cities inside
/// their country, major cities inside their country or continent, country / continent
/// continent / feature continent. Same mechanism as <see cref="TaxonomyGeometryPrimer"/>
/// and <see cref="TaxonomyLifePrimer"/>: hand-authored sources accepted via
/// <see cref="CuratedPrimerSeed"/>, walked through <see cref="ArticleIngester.IngestText"/>,
/// surfacing as Article records via the normal grammar surface path.
///
/// Coverage: a representative sample across Europe, Asia, Africa, Americas, and Oceania —
/// a generic world-state foundation, not a per-state encyclopedic primer. New places added
/// later (or state-level capitals) should land either here or in a sibling primer, not by
/// expanding this list to look comprehensive — the rule is general-world-knowledge: every
/// triple here must be a fact a reader would hold true everywhere, not a fact specific to
/// one regional corpus.
/// </summary>
public static class TaxonomyPlacesPrimer
{
    /// <summary>
    /// Identifies this corpus to the curated seed path; changing it makes the same prose look like
    /// a new source, so a store seeded under the old value would take the corpus in again.
    /// </summary>
    public const string SourceUrl = "https://curated.elvitia/taxonomy-places-v1";

    /// <summary>
    /// Thin wrapper so this primer fits the shared seed delegate shape used by the bootstrap list;
    /// the label only names the corpus in outcomes.
    /// </summary>
    public static IngestOutcome Seed(ArticleIngester.ResearchContext ctx, ulong fetchedAt) =>
        CuratedPrimerSeed.Seed(ctx, Corpus, SourceUrl, "Taxonomy places", fetchedAt);

    /// <summary>
    /// Each sentence keeps the "X lies in Y" or "X stands in Y" shape so the grammar path pulls one
    /// containment edge per line. Cities point at countries and countries at continents, so a city
    /// reaches its continent in two hops. The trailing empty string lets every real line end with "
    /// +" and keeps a new line a one-line change.
    /// </summary>
    public const string Corpus =
        "Paris lies in France on the banks of a major river. " +
        "Lyon lies in France at the meeting of two rivers. " +
        "Marseille lies in France on the Mediterranean sea coast. " +
        "London lies in England along both sides of the Thames. " +
        "Manchester lies in England as a historic industrial city. " +
        "Berlin lies in Germany as the capital of the federal republic. " +
        "Munich lies in Germany among historic halls and river banks. " +
        "Rome lies in Italy near ancient ruins and the Tiber. " +
        "Milan lies in Italy as a major center of fashion and design. " +
        "Madrid lies in Spain on a high plateau near the center. " +
        "Barcelona lies in Spain on the Mediterranean with a busy port. " +
        "Lisbon lies in Portugal above the Tagus estuary and hills. " +
        "Athens lies in Greece around the ancient Acropolis hill. " +
        "Vienna lies in Austria as the seat of a historic empire. " +
        "Warsaw lies in Poland as the capital of the central state. " +
        "Stockholm lies in Sweden across islands in a Baltic archipelago. " +
        "Tokyo lies in Japan as a vast metropolitan capital city. " +
        "Osaka lies in Japan as a major port and commercial hub. " +
        "Beijing lies in China as a political capital for centuries. " +
        "Shanghai lies in China as a vast coastal port and finance center. " +
        "Mumbai lies in India as a dense coastal city on the Arabian sea. " +
        "Delhi lies in India as the seat of national government. " +
        "Seoul lies in Korea as the capital of the southern peninsula. " +
        "Cairo lies in Egypt beside the Nile near ancient monuments. " +
        "Alexandria lies in Egypt on the Mediterranean as a historic port. " +
        "Nairobi lies in Kenya as the capital of that east coast nation. " +
        "Lagos lies in Nigeria as a large coastal city on the Atlantic. " +
        "Toronto lies in Canada as the largest city of that northern country. " +
        "Montreal lies in Canada on an island of the Saint Lawrence. " +
        "Guadalajara lies in Mexico as a large city of the western highlands. " +
        "Rio lies in Brazil among a famous harbor and coastal mountains. " +
        "Sao Paulo lies in Brazil as a vast inland industrial metropolis. " +
        "Buenos Aires lies in Argentina as the capital on the river plate. " +
        "Sydney lies in Australia around a famous natural harbor. " +
        "Melbourne lies in Australia as a cultural capital of the southeast. " +
        "The Louvre stands in Paris and holds a world famous art collection. " +
        "The Colosseum stands in Rome as an ancient amphitheater of stone. " +
        "Big Ben stands in London as a clock tower beside the parliament. " +
        "France lies in Europe and shares land borders with several neighbors. " +
        "England lies in Europe as the largest part of an island nation. " +
        "Germany lies in Europe in the central plain of the continent. " +
        "Italy lies in Europe as a long peninsula into the sea. " +
        "Spain lies in Europe and occupies most of the Iberian peninsula. " +
        "Portugal lies in Europe and faces the Atlantic on the Iberian west. " +
        "Greece lies in Europe and includes many islands in the Aegean sea. " +
        "Austria lies in Europe as a landlocked nation in the Alps. " +
        "Poland lies in Europe between Germany and the eastern plains. " +
        "Sweden lies in Europe on most of the Scandinavian peninsula. " +
        "Japan lies in Asia as an island nation east of the mainland. " +
        "China lies in Asia across a vast land from deserts to coasts. " +
        "India lies in Asia as a large subcontinent with many rivers. " +
        "Korea lies in Asia as a peninsula between two seas. " +
        "Egypt lies in Africa around the fertile Nile valley. " +
        "Kenya lies in Africa and straddles the equator on the east coast. " +
        "Nigeria lies in Africa as a large nation on the west coast. " +
        "Canada lies in America and extends across the northern continent. " +
        "Mexico lies in America south of its northern neighbor. " +
        "Brazil lies in America across a huge area of the southern continent. " +
        "Argentina lies in America along the southern Atlantic coast. " +
        "Australia lies in Oceania as both a country and a continental landmass. " +
        "";
}
