using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Research;

/// <summary>An abstraction over the markdown cleaning pipeline.</summary>
public interface IMarkdownCleaner
{
    /// <summary>Clean a markdown string, removing non-content blocks and normalizing noise.</summary>
    string Clean(SourceKind source, string markdown);
}
