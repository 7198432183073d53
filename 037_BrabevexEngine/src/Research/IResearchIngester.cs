using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Research;

/// <summary>The knowledge-triple surface a <see cref="ResearchFlow"/> needs.</summary>
public interface IResearchIngester
{
    /// <summary>Absorb already-cleaned + boundary-clipped fetched markdown into the fact base.</summary>
    string IngestPreparedResearchMarkdown(string cleanedMarkdown, string hitUrl, string hitSubject, Source source);

    /// <summary>Count of persisted grammar Triples.</summary>
    int GrammarTripleCount { get; }
}
