using Brabevex.Engine.Grammar;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Ingest;

/// <summary>
/// Ingests arbitrary plain text (not wikitext) into an encrypted Tier2 substrate as an
/// <see cref="Article"/>, populating the vocabulary, sequential substrate, and typed
/// grammar store in one pass — the same store shape
/// <see cref="ArticleIngester.IngestText"/> produces from wikitext, minus the
/// Wikipedia-specific markup stripping (infobox extraction, wiki-link processing,
/// disambiguation/list handling) this path
/// doesn't apply. Filesystem and markup handling stay in the External layer
/// (<c>Brabevex.Engine.External.Ingestion.LocalTextIngester</c>), per the CLAUDE.md layer
/// rule — nothing here touches <see cref="System.IO"/>.
///
/// One article per call: the caller (the External layer) supplies the text and a
/// <paramref name="sourceIdentifier"/> to use as the article source/subject, typically
/// the file name the text was read from.
/// </summary>
public sealed class TextIngester
{
    /// <summary>
    /// Supplies sentence and word splitting and word classing; this type does no tokenising of its
    /// own.
    /// </summary>
    private readonly ILanguage _language;

    public TextIngester(ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(language);
        _language = language;
    }

    /// <summary>
    /// Ingests a single plain-text document into the store. The article's subject is
    /// derived from <paramref name="sourceIdentifier"/> (last path segment, URI-decoded,
    /// underscores → spaces) when it is an absolute URI, otherwise the identifier itself
    /// is used, so a given file name always interns to the same subject token.
    /// </summary>
    /// <returns>The ingested <see cref="Article"/>, or <c>null</c> when the text
    /// produced no sentences.</returns>
    public Article? IngestText(ITier2Store tier2, string sourceIdentifier, string text, SourceTag origin)
    {
        ArgumentNullException.ThrowIfNull(tier2);
        // An empty identifier is rejected here because it also serves as the fallback subject
        // below.
        ArgumentException.ThrowIfNullOrEmpty(sourceIdentifier);
        ArgumentNullException.ThrowIfNull(origin);

        // Blank text returns null before anything is interned, so the store is left untouched.
        if (string.IsNullOrWhiteSpace(text))
            return null;

        IReadOnlyList<string> sentences = _language.SplitSentences(text);
        if (sentences.Count == 0)
            return null;

        // A name that is not an absolute URI gives an empty slug and falls back to the raw
        // identifier; that fallback is not lowercased, while URI slugs are.
        string slug = ExtractSlug(sourceIdentifier).ToLowerInvariant();
        if (string.IsNullOrEmpty(slug))
            slug = sourceIdentifier;

        uint subjectId = tier2.Vocab.InternWithDisplay(slug, slug);
        TokenId subjectToken = TokenId.From(subjectId, 0);

        // The id is one past the current count, which assumes ids are dense and that articles are
        // only added, never removed.
        var article = new Article
        {
            Id = (uint)(tier2.Articles.Count + 1),
            Source = sourceIdentifier,
            Subject = subjectToken,
            LeadTokens = [],
            Origin = origin,
        };

        // Hand-authored / local text gets a fixed quality score.
        article.Quality = 0.6f;

        var leadTokens = new List<TokenId>();
        // Sentences with no words are skipped for the graph but still counted below, so
        // SentenceCount can be larger than the number of sentences stored.
        for (int s = 0; s < sentences.Count; s++)
        {
            IReadOnlyList<string> words = _language.SplitWords(sentences[s]);
            if (words.Count == 0)
                continue;

            var tokens = new TokenId[words.Count];
            for (int i = 0; i < words.Count; i++)
            {
                string word = words[i].ToLowerInvariant();
                uint id = tier2.Vocab.InternWithDisplay(word, words[i]);
                // A word class already set is never overwritten, so an earlier classification wins
                // over this language's guess.
                if (tier2.Vocab.Class(id) == OpClass.Unknown)
                {
                    OpClass cls = _language.Classify(word);
                    if (cls != OpClass.Unknown)
                        tier2.Vocab.SetClass(id, cls);
                }

                tokens[i] = TokenId.From(id, 0);
            }

            article.Graph.AddSentence(tokens);
            // Lead tokens are the first sentence that has words, not always the first sentence.
            if (leadTokens.Count == 0)
                leadTokens.AddRange(tokens);
        }

        article.LeadTokens = leadTokens;
        article.SentenceCount = sentences.Count;
        // The article is added before the triples are recorded, so its id is already in the store
        // when facts point at it.
        tier2.AddArticle(article);

        // Extraction works on the full raw text, not the split sentences, and uses a fresh empty
        // N-gram oracle, so no stored collocation counts shape the result.
        foreach (ArticleIngester.SentenceTriples sentenceTriples in SentenceExtraction.Extract(new ExtractionRequest(text, tier2.Vocab, tier2.Compounds, tier2.Entities, new NgramOracle(), _language, slug, null, true, true, null, true), ExtractionBackend.Dependency))
        {
            foreach (Triple triple in sentenceTriples.Triples)
            {
                // Each triple goes both to the shared grammar store, tied to this article's id,
                // and to the article's own list.
                tier2.Grammar.RecordFact(triple, article.Id);
                article.Triples.Add(triple);
            }
        }

        return article;
    }

    private static string ExtractSlug(string identifier)
    {
        if (!Uri.TryCreate(identifier, UriKind.Absolute, out Uri? uri))
            return string.Empty;

        string[] segments = uri.Segments;
        if (segments.Length == 0)
            return string.Empty;

        string lastSegment = segments[^1].Trim('/');
        if (string.IsNullOrEmpty(lastSegment) && segments.Length > 1)
            lastSegment = segments[^2].Trim('/');

        return Uri.UnescapeDataString(lastSegment).Replace('_', ' ');
    }
}
