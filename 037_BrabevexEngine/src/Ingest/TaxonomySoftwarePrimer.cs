/*
 * Holds a fixed software taxonomy corpus and passes it to CuratedPrimerSeed.Seed with its own
 * source string and the label "Taxonomy software". Seed returns that call's outcome unchanged.
 */
using static Brabevex.Engine.Ingest.CuratedPrimerSeed;

namespace Brabevex.Engine.Ingest;

/// <summary>
/// Curated static prose that seeds software-domain taxonomy edges: map / list / set /
/// collection / structure / database / language / system / server, plus the canonical
/// edges that the C# / software corpus surfaces under-corroborated on its own. Same
/// mechanism as <see cref="TaxonomyGeometryPrimer"/>, <see cref="TaxonomyLifePrimer"/>,
/// <see cref="TaxonomySciencePrimer"/>, and <see cref="TaxonomyRolePrimer"/>.
/// </summary>
public static class TaxonomySoftwarePrimer
{
    public const string SourceUrl = "https://curated.elvitia/taxonomy-software-v1";

    /// <summary>
    /// Corpus is a const, so declaring it later in the class does not affect this call.
    /// </summary>
    public static IngestOutcome Seed(ArticleIngester.ResearchContext ctx, ulong fetchedAt) =>
        CuratedPrimerSeed.Seed(ctx, Corpus, SourceUrl, "Taxonomy software", fetchedAt);

    /// <summary>
    /// Every sentence takes one of three forms, "A X is a Y that ...", "All Xs are Ys" or "Every X
    /// is a Y", so each states one IsA edge. The edges form chains, for example hashmap to map to
    /// collection to structure to construct, and postgres to database to system to program. The
    /// universal-form sentences at the end repeat edges already stated in singular form, so
    /// hashmap-map, arraylist-list, map-collection, collection-structure, database-system and
    /// server-system each appear twice. Each sentence ends with a period and a space so the
    /// splitter sees the boundary.
    /// </summary>
    public const string Corpus =
        // Collection family — hash / tree / linked variants.
        "A map is a collection that associates keys with values in memory. " +
        "A list is a collection that keeps elements in ordered sequence. " +
        "A set is a collection that holds unique elements without duplicates. " +
        "A collection is a structure that holds a group of related values. " +
        "A structure is a construct that organizes data inside a program. " +
        "A database is a system that stores structured data for programs. " +
        "A server is a system that responds to requests from clients. " +
        "A language is a system that expresses instructions for computers. " +
        "A system is a program that provides a service or capability to users. " +
        // Concrete-implementation isA edges.
        "A hashmap is a map that stores key-value pairs for fast lookup. " +
        "A treemap is a map that stores key-value pairs in sorted key order. " +
        "An arraylist is a list that stores elements in a resizable array. " +
        "A linkedlist is a list that stores elements as linked nodes. " +
        "A treeset is a set that stores unique elements in sorted order. " +
        "A hashset is a set that stores unique elements for fast membership. " +
        "A stack is a structure that stores elements in last-in-first-out order. " +
        "A queue is a structure that stores elements in first-in-first-out order. " +
        "A postgres is a database that stores relational tables with SQL. " +
        "A mysql is a database that stores relational tables for applications. " +
        "A nginx is a server that delivers web pages over the network. " +
        "An apache is a server that delivers web pages over the network. " +
        "A python is a language that programmers use to write source code. " +
        "A rust is a language that programmers use to write source code. " +
        // Plural-form isA sentences.
        "All hashmaps are maps that store key-value pairs for fast lookup. " +
        "All arraylists are lists that store elements in a resizable array. " +
        "All maps are collections that associate keys with values in memory. " +
        "All collections are structures that hold a group of related values. " +
        "Every database is a system that stores structured data for programs. " +
        "Every server is a system that responds to requests from clients." +
        "";
}
