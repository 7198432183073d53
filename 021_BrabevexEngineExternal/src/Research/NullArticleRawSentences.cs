namespace Brabevex.Engine.External.Research;

/// <summary>
/// Article raw-sentence provider for grounded-recall rendering that never has
/// raw text. Returning <c>null</c> is the deterministic unavailability contract:
/// the caller keeps the canonical skeleton answer.
/// </summary>
public sealed class NullArticleRawSentences
    : Brabevex.Engine.Compose.Paragraph.CausalPassageComposer.IArticleRawSentences
{
    public System.Collections.Generic.IReadOnlyList<string>? GetRawSentences(
        Brabevex.Engine.Substrate.Article article)
    {
        System.ArgumentNullException.ThrowIfNull(article);
        // Null is returned even for valid articles. A null article still throws, so callers cannot
        // rely on this to skip argument checks.
        return null;
    }
}
