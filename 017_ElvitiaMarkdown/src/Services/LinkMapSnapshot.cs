/*
 * Immutable link map around one center entry, listing its inbound and outbound nodes.
 */
namespace Elvitia.Markdown.Services;

public sealed record LinkMapSnapshot(
    string CenterLabel,
    string CenterPath,
    IReadOnlyList<LinkMapNode> Inbound,
    IReadOnlyList<LinkMapNode> Outbound);
