using System;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// Infers a <see cref="SourceKind"/> from a URL by substring match against known hosts.
/// </summary>
public static class SourceKindInfer
{
    /// <summary>Infer the <see cref="SourceKind"/> from a fetched URL. Precedence: Grokipedia before encyclopedias, then scholarly, community, code and news hosts. Unmatched is <see cref="SourceKind.Web"/>.</summary>
    public static SourceKind FromUrl(string url)
    {
        ArgumentNullException.ThrowIfNull(url);
        string u = url.ToLowerInvariant();
        // Checked first so a Grokipedia url that mentions an encyclopedia host is not taken for
        // one.
        if (u.Contains("grokipedia.com")) return SourceKind.Grokipedia;
        if (u.Contains("wikipedia.org") || u.Contains("wikidata.org") || u.Contains("wikimedia.org") || u.Contains("britannica.com") || u.Contains("encyclopedia.com") || u.Contains("scholarpedia.org")) return SourceKind.Wikipedia;
        // Plain substring matching: any url containing these fragments anywhere, including in its
        // path or query, is graded scholarly; ".gov" is tested as path start, inner label and
        // ending.
        if (u.Contains("arxiv.org") || u.Contains("crossref") || u.Contains("scholar.google") || u.Contains("pubmed") || u.Contains("ncbi.nlm.nih.gov") || u.Contains("semanticscholar.org") || u.Contains("doi.org") || u.Contains("plos.org") || u.Contains("jstor.org") || u.Contains("springer.com") || u.Contains("sciencedirect.com") || u.Contains("acm.org") || u.Contains("ieee.org") || u.Contains(".gov/") || u.Contains(".gov.") || u.EndsWith(".gov", StringComparison.Ordinal) || u.Contains("europa.eu") || u.Contains("who.int") || u.Contains("un.org")) return SourceKind.Scholarly;
        if (u.Contains("reddit.com") || u.Contains("ycombinator.com") || u.Contains("stackexchange.com") || u.Contains("stackoverflow.com")) return SourceKind.Community;
        if (u.Contains("github.com") || u.Contains("gitlab.com")) return SourceKind.Code;
        // Runs after the scholarly test, so hosts such as nih.gov or .nasa.gov are already caught
        // as Scholarly there and reach this line only if that test missed them.
        if (u.Contains("guardian.co") || u.Contains("theguardian.com") || u.Contains("bbc.co") || u.Contains("nytimes.com") || u.Contains("bingnews") || u.Contains("gdelt") || u.Contains("nbcnews.com") || u.Contains("cnn.com") || u.Contains("reuters.com") || u.Contains("apnews.com") || u.Contains("washingtonpost.com") || u.Contains("wsj.com") || u.Contains("bloomberg.com") || u.Contains("ft.com") || u.Contains("phys.org") || u.Contains("sciencenews.org") || u.Contains("livescience.com") || u.Contains(".nasa.gov") || u.Contains("nature.com") || u.Contains("scientificamerican.com") || u.Contains("nih.gov") || u.Contains("smithsonianmag.com") || u.Contains("economictimes.com") || u.Contains("yahoo.com")) return SourceKind.News;
        return SourceKind.Web;
    }

    /// <summary>The kind to display for a stamped edge: the kind inferred from <paramref name="url"/> when it is more reliable than <paramref name="stamped"/>, otherwise the stamp. A stamp is raised, never lowered.</summary>
    public static SourceKind Effective(SourceKind stamped, string url)
    {
        ArgumentNullException.ThrowIfNull(url);
        SourceKind inferred = FromUrl(url);
        // Ties keep the stamp. Example: stamp Web (30) with a Wikipedia url (80) shows Wikipedia;
        // stamp Curated (100) is never replaced.
        return SourceKindExtensions.Reliability(inferred) > SourceKindExtensions.Reliability(stamped) ? inferred : stamped;
    }
}
