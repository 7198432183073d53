namespace Brabevex.Engine.Ingest;

/// <summary>
/// Public-domain source allowlist — Wikimedia/Wikibooks family, Britannica, Stanford Plato
/// Encyclopedia, government/institutional documents, open access, RFCs/W3C/ISO,
/// public dataset docs.
/// </summary>
public static class PublicDomainAllowlist
{
    /// <summary>Default patterns. Each entry is a literal host or a glob containing a single <c>*</c> wildcard.</summary>
    public static IReadOnlyList<string> Default { get; } = new[]
    {
        "*.wikipedia.org",
        "*.wiktionary.org",
        "*.wikiquote.org",
        "*.wikisource.org",
        "*.wikibooks.org",
        "*.wikinews.org",
        "*.wikiversity.org",
        "*.wikivoyage.org",
        "*.wikidata.org",
        "commons.wikimedia.org",
        "britannica.com",
        "encyclopedia.com",
        "stanford.plato.encyclopedia",
        "plato.stanford.edu",
        "*.gov",
        "*.mil",
        "arxiv.org",
        "*.arxiv.org",
        "doi.org",
        "*.acm.org",
        "*.ieee.org",
        "rfc-editor.org",
        "*.ietf.org",
        "*.w3.org",
        "*.iso.org",
        "*.unicode.org",
        "*.mozilla.org",
        "developer.mozilla.org",
        "*.python.org",
        "*.rust-lang.org",
        "*.dotnet.microsoft.com",
        "learn.microsoft.com",
        "*.openstreetmap.org",
        "*.dbpedia.org",
        "*.un.org",
        "*.worldbank.org",
    };
}
