using Brabevex.Engine.Grammar;
using Brabevex.Engine.Grammar.DependencyParser;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Vocab;
namespace Brabevex.Engine.Ingest;

/// <summary>
/// Everything a sentence extractor needs: the raw text, plus the same collaborators the
/// article ingester already wires everywhere else. Bundled as a record so adding a
/// backend (or a field) touches one type, not every call site.
/// </summary>
public sealed record ExtractionRequest(
    string Text,
    Vocab.Vocab Vocab,
    CompoundStore Compounds,
    EntityStore Entities,
    NgramOracle Oracle,
    ILanguage Lang,
    string Subject,
    DropLog? Drops = null,
    bool TypePrepositions = true,
    bool TypeTemporal = true,
    List<DependencyParse>? ParseCollector = null,
    // Caller asserts the text is already-good article prose. Bypasses the quality gate
    // for it. Defaults false so everything else keeps the gate.
    bool SkipQualityGate = false);

/// <summary>Dispatch for the raw-text sentence-extraction toggle.</summary>
public static class SentenceExtraction
{
    /// <summary>
    /// The backend for a toggle value — the single dispatch point, so adding a backend
    /// touches here and nowhere else. Every value currently selects the dependency backend.
    /// </summary>
    public static ISentenceTripleExtractor Backend(ExtractionBackend backend) =>
        // Mapper left null: no placeholder mapper is bundled.
        new DependencySentenceExtractor(null);

    /// <summary>
    /// Run the backend selected by <paramref name="backend"/> (default: dependency).
    /// A caller that wants the toggle passes its backend here.
    /// </summary>
    public static IReadOnlyList<ArticleIngester.SentenceTriples> Extract(ExtractionRequest request,
        ExtractionBackend backend = ExtractionBackend.Dependency) => Backend(backend).Extract(request);

    /// <summary>
    /// The dependency backend driven by an explicit mapper.
    /// </summary>
    public static IReadOnlyList<ArticleIngester.SentenceTriples> Extract(ExtractionRequest request,
        ISemanticMapper mapper) =>
        new DependencySentenceExtractor(mapper).Extract(request);
}
