namespace Brabevex.Engine.Ingest;

/// <summary>
/// Single seam for (sentence → <see cref="ArticleIngester.SentenceTriples"/>) extraction.
///
/// <para>
/// The concrete strategy behind it is selected by
/// <see cref="TeachingContext.Extractor"/> (BRABEVEX-frame). The
/// <see cref="ExtractionBackend.Dependency"/> backend is the NL grammar-chunker emission
/// path — <c>ArticleIngester.TryExtractLearnedTriples</c> (VP-chunk + backward-subject
/// walk; the dictionary-grounded <c>LearnedPhrasesCopularBackoff</c> nominal fallback is
/// gated off behind <see cref="TeachingContext.EnableGroundedNominalFallback"/>), not a
/// second NER parse.
/// </para>
/// </summary>
public interface ISentenceTripleExtractor
{
    /// <summary>
    /// Run the configured backend over the sentences in <paramref name="request"/>.
    /// Returned triples carry <see cref="ArticleIngester.TripleProvenance"/> so the caller
    /// can stamp the right <c>EmissionSource</c> on the <c>GrammarTriples</c> row. Order
    /// matches <see cref="ExtractionRequest.Sentences"/>; the list length is
    /// <c>Sentences.Count</c> (one slot per input, possibly-null on parse failure inside
    /// the per-sentence iterator helper).
    /// </summary>
    IReadOnlyList<ArticleIngester.SentenceTriples> Extract(ExtractionRequest request);
}
