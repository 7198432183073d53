using Brabevex.Engine.External.Pelbero;
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.External.Research;

/// <summary>
/// The Pelbero research URL and the page cache key for one auto-research tier. Sources that
/// are not fetched from the web (curated, user-supplied, derived) have no URL.
/// </summary>
public static class PelberoUrl
{
    /// <summary>
    /// The Pelbero service base: <c>BRABEVEX_PELBERO_ENDPOINT</c> when set, else
    /// <see cref="PelberoRemoteOptions.DefaultEndpoint"/>.
    /// </summary>
    public static string Endpoint
    {
        get
        {
            var v = Environment.GetEnvironmentVariable("BRABEVEX_PELBERO_ENDPOINT");
            return (string.IsNullOrWhiteSpace(v) ? PelberoRemoteOptions.DefaultEndpoint : v.Trim()).TrimEnd('/');
        }
    }

    /// <summary>
    /// <c>{endpoint}/api/v1/gofer/research?q=topic&amp;sources=Kind</c>; empty for a source with
    /// no web research.
    /// </summary>
    public static string For(SourceKind source, string topic)
    {
        ArgumentNullException.ThrowIfNull(topic);
        if (!IsResearchable(source)) return string.Empty;
        return Endpoint + "/api/v1/gofer/research"
            + "?q=" + Uri.EscapeDataString(topic.Trim())
            + "&sources=" + Uri.EscapeDataString(source.ToString());
    }

    /// <summary>The page key a fetch is cached and replayed under: <c>Kind:topic</c>.</summary>
    public static string CacheKeyFor(SourceKind source, string topic)
    {
        ArgumentNullException.ThrowIfNull(topic);
        return source + ":" + topic.Trim();
    }

    private static bool IsResearchable(SourceKind source) => source switch
    {
        SourceKind.Curated or SourceKind.UserSupplied or SourceKind.InferredDerived => false,
        _ => true,
    };
}
