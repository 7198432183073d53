namespace Elvitia.Markdown.Services;

/// <summary>When the formatted editor's HTML and the document replace each other.</summary>
public static class EditorDocumentSync
{
    /// <summary>
    /// The preview is replaced on a tab switch or when the rendered HTML differs from what it shows.
    /// </summary>
    public static bool ShouldReplacePreview(string? previousTabId, string? activeTabId, string currentHtml, string newHtml) =>
        !string.Equals(previousTabId, activeTabId, StringComparison.Ordinal)
        || !string.Equals(currentHtml, newHtml, StringComparison.Ordinal);

    /// <summary>Edits are taken only in formatted view and only from the preview generation on screen.</summary>
    public static bool ShouldCommitFormattedHtml(bool isFormattedView, int editGeneration, int currentGeneration) =>
        isFormattedView && editGeneration == currentGeneration;
}
