namespace Elvitia.Markdown.Services;

/// <summary>
/// FullPath is empty for external links, and ExternalUri holds the href for them.
/// </summary>
public sealed record LinkMapNode(
    string Id,
    /// <summary>Display label (filename or URI host/path).</summary>
    string Label,
    /// <summary>Absolute filesystem path for local .md files; empty for external URIs.</summary>
    string FullPath,
    /// <summary>Original href text (for external links).</summary>
    string ExternalUri,
    /// <summary>How the href appears on the link (may include fragment / title).</summary>
    string HrefDisplay,
    LinkMapStatus Status,
    LinkMapDirection Direction,
    /// <summary>Optional heading anchor/ fragment.</summary>
    string Anchor);
