/*
 * Holds a fixed corpus of 24 English definition sentences about shapes and hands it to
 * CuratedPrimerSeed.Seed. Most sentences take the form "A X is a Y with/made of ...", linking
 * specific polygons, quadrilaterals, curved shapes, solids and basic geometric objects to their
 * parent terms. The parent terms, such as polygon and quadrilateral, also get their own
 * definitions, so the is-a edges form chains.
 */
namespace Brabevex.Engine.Ingest;

/// <summary>Curated <c>is-a</c> and property sentences for a millions-of-mappings path without ad-hoc ingest methods per domain.</summary>
public static class TaxonomyGeometryPrimer
{
    /// <summary>
    /// Fixed source identifier passed unchanged as the source argument of every Seed call.
    /// </summary>
    public const string SourceUrl = "https://curated.example/taxonomy-geometry-v1";

    /// <summary>
    /// Stated <c>is-a</c> edges over basic geometric shapes. Each sentence is one traceable mapping.
    /// </summary>
    public const string Corpus =
        "A triangle is a polygon with three straight sides and three angles. " +
        "A quadrilateral is a polygon with four straight sides and four angles. " +
        "A pentagon is a polygon with five straight sides and five angles. " +
        "A hexagon is a polygon with six straight sides and six angles. " +
        "A heptagon is a polygon with seven straight sides and seven angles. " +
        "An octagon is a polygon with eight straight sides and eight angles. " +
        "A nonagon is a polygon with nine straight sides and nine angles. " +
        "A decagon is a polygon with ten straight sides and ten angles. " +
        "A square is a quadrilateral with four equal sides and four right angles. " +
        "A rectangle is a quadrilateral with four right angles and opposite equal sides. " +
        "A rhombus is a quadrilateral with four equal sides and no right angles. " +
        "A trapezoid is a quadrilateral with at least one pair of parallel sides. " +
        "A polygon is a shape made of straight line segments on a flat plane. " +
        "A circle is a shape made of points at equal distance from a center. " +
        "An ellipse is a shape like a stretched circle on a flat plane. " +
        "A cube is a solid shape with six equal square faces and right angles. " +
        "A sphere is a solid shape with every point equidistant from its center. " +
        "A cylinder is a solid shape with two parallel circular ends and curved sides. " +
        "A cone is a solid shape with a circular base and a single apex point. " +
        "A pyramid is a solid shape with a polygon base and triangular side faces. " +
        "A prism is a solid shape with two equal polygon ends and rectangular sides. " +
        "A line is a geometric object with length but no width or thickness. " +
        "An angle is a geometric object formed by two rays from a common point. " +
        "A point is a geometric object with position but no length or area.";

    /// <summary>
    /// Forwards the context, the corpus, the source constant, the label "Taxonomy geometry" and
    /// fetchedAt to CuratedPrimerSeed.Seed, and returns its outcome as is.
    /// </summary>
    public static IngestOutcome Seed(ArticleIngester.ResearchContext ctx, ulong fetchedAt) =>
        CuratedPrimerSeed.Seed(ctx, Corpus, SourceUrl, "Taxonomy geometry", fetchedAt);
}
