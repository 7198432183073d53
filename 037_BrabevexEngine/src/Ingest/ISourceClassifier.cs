namespace Brabevex.Engine.Ingest;

using Brabevex.Engine.Substrate;

/// <summary>
/// Classifies an article's source identifier into a <see cref="SourceTag"/> at ingest.
/// One-shot per article; the substrate never revisits.
/// </summary>
public interface ISourceClassifier
{
    /// <summary>
    /// Called once per article at ingest; the tag it returns is never recomputed later.
    /// </summary>
    SourceTag Classify(string identifier);
}
