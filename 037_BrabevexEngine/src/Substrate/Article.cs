using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// The unit of ingestion: any source document the agent can learn from — an
/// encyclopedia entry, a tourism description, a historical account, a novel.
/// One Article carries one quality estimate, an explicit origin, and its
/// sentence accounting.
/// </summary>
public sealed class Article
{
    /// <summary>Article id.</summary>
    public required uint Id { get; init; }

    /// <summary>SourceId string ("wikipedia", "gutenberg", …) under the Origin's kind.</summary>
    public required string Source { get; init; }

    /// <summary>Canonical token ANCHORING the article — its title, handed by the ingester. Deliberately
    /// a separate field rather than always <c>LeadTokens[0]</c>: for a web article the first lead
    /// sentence can be arbitrary page prose nothing anchors to.</summary>
    public required TokenId Subject { get; init; }

    /// <summary>Quality estimate 0–100 for this article.</summary>
    public float Quality { get; set; }

    /// <summary>
    /// Sentences found at ingest. 0 = unknown (e.g. an older pack).
    /// </summary>
    public int SentenceCount { get; set; }

    /// <summary>Source kind + license — the article's explicit origin.</summary>
    public SourceTag Origin { get; set; } = SourceTag.Unknown;

    /// <summary>
    /// The triple-structure of the lead, used for sense polysemy, typed
    /// connectors and definition queries.
    /// </summary>
    public ArticleGraph Graph { get; } = new();

    /// <summary>The article's lead (first paragraph's sentences), tokenized: the CONTENT side
    /// of the engine, for review and answer assembly.</summary>
    public IReadOnlyList<TokenId> LeadTokens { get; set; } = Array.Empty<TokenId>();

    /// <summary>
    /// Subject-predicate-object triples extracted from this article.
    /// </summary>
    public List<Triple> Triples { get; } = new();
}
