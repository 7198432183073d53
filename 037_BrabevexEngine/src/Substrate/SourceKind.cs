using System.Collections.Generic;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// Where a durable edge came from, graded. The byte value is the persisted form, so
/// members keep their numbers.
/// </summary>
public enum SourceKind : byte
{
    /// <summary>Written by the curated store's own path.</summary>
    Curated = 0,
    /// <summary>User-delivered and user-submitted lessons.</summary>
    UserSupplied = 1,
    /// <summary>Grokipedia (grokipedia.com).</summary>
    Grokipedia = 2,
    /// <summary>Encyclopedias — Wikipedia and its sister projects, Britannica, Scholarpedia.</summary>
    Wikipedia = 3,
    /// <summary>Scholarly and institutional repositories — arXiv, PubMed/NCBI, DOI, academic publishers, government and international-organization domains.</summary>
    Scholarly = 4,
    /// <summary>News publications and news search.</summary>
    News = 5,
    /// <summary>Discussion communities — Reddit, Hacker News, Stack Exchange.</summary>
    Community = 6,
    /// <summary>Elsewhere on the web.</summary>
    Web = 7,
    /// <summary>Code and project hosts — github.com, gitlab.com.</summary>
    Code = 8,
    InferredDerived = 9,
    /// <summary>Research tiers named by the auto-research escalation order (021 AutoResearch.TierOrder).</summary>
    PerformingArtsWikipedia = 10,
    MilitaryWikipediaKnowledgeBase = 11,
    NarcWikipediaKnowledgeBase = 12,
    WikipediaKnowledgeBase = 13,
}

/// <summary>
/// The <see cref="SourceKind"/> surface: reliability, cache lifetime, tags, privacy class,
/// favicon domain and byte codes.
/// </summary>
public static class SourceKindExtensions
{
    /// <summary>
    /// The kind a research tier is graded as: the encyclopedia tiers of the auto-research order
    /// are Wikipedia; every other kind is itself. Tags and byte codes stay the tier's own.
    /// </summary>
    private static SourceKind Graded(this SourceKind kind) => kind is SourceKind.PerformingArtsWikipedia
        or SourceKind.MilitaryWikipediaKnowledgeBase or SourceKind.NarcWikipediaKnowledgeBase or SourceKind.WikipediaKnowledgeBase
        ? SourceKind.Wikipedia
        : kind;

    /// <summary>
    /// The reliability dial (0..100, 100 = most reliable) used to rank sources against each other.
    /// </summary>
    public static byte Reliability(this SourceKind kind) => kind.Graded() switch
    {
        SourceKind.Curated => 100,
        SourceKind.UserSupplied => 90,
        SourceKind.Grokipedia => 90,
        SourceKind.Wikipedia => 80,
        SourceKind.Scholarly => 75,
        SourceKind.News => 60,
        SourceKind.Community => 50,
        SourceKind.Code => 50,
        SourceKind.Web => 30,
        _ => 0,
    };

    /// <summary>
    /// How long content of this kind stays fresh, in seconds; <see cref="ulong.MaxValue"/>
    /// means it never ages out.
    /// </summary>
    public static ulong CacheTtlSeconds(this SourceKind kind) => kind.Graded() switch
    {
        SourceKind.Curated => ulong.MaxValue,
        SourceKind.UserSupplied => ulong.MaxValue,
        SourceKind.Scholarly => 90UL * 86400UL,
        SourceKind.Grokipedia => 30UL * 86400UL,
        SourceKind.Wikipedia => 30UL * 86400UL,
        SourceKind.Community => 7UL * 86400UL,
        SourceKind.Code => 7UL * 86400UL,
        SourceKind.Web => 86400UL,
        SourceKind.News => 21600UL,
        _ => 86400UL,
    };

    /// <summary>The text tag of a kind; <see cref="FromTag"/> is its inverse.</summary>
    public static string Tag(this SourceKind kind) => kind switch
    {
        SourceKind.Curated => "curated",
        SourceKind.UserSupplied => "user",
        SourceKind.Grokipedia => "grokipedia",
        SourceKind.Wikipedia => "wikipedia",
        SourceKind.Scholarly => "scholarly",
        SourceKind.News => "news",
        SourceKind.Community => "community",
        SourceKind.Web => "web",
        SourceKind.Code => "code",
        SourceKind.PerformingArtsWikipedia => "performing_arts_wikipedia",
        SourceKind.MilitaryWikipediaKnowledgeBase => "military_wikipedia_knowledge_base",
        SourceKind.NarcWikipediaKnowledgeBase => "narc_wikipedia_knowledge_base",
        SourceKind.WikipediaKnowledgeBase => "wikipedia_knowledge_base",
        _ => "unknown",
    };

    /// <summary>
    /// The privacy class of a kind: user-supplied lessons are private, published sources are
    /// public, anything else is unknown.
    /// </summary>
    public static SourceClass PrivacyClass(this SourceKind kind) => kind.Graded() switch
    {
        SourceKind.Curated => SourceClass.Public,
        SourceKind.Grokipedia => SourceClass.Public,
        SourceKind.Wikipedia => SourceClass.Public,
        SourceKind.Scholarly => SourceClass.Public,
        SourceKind.News => SourceClass.Public,
        SourceKind.Community => SourceClass.Public,
        SourceKind.Code => SourceClass.Public,
        SourceKind.UserSupplied => SourceClass.Private,
        _ => SourceClass.Unknown,
    };

    /// <summary>
    /// The domain whose favicon represents a kind; <c>null</c> when the kind has none.
    /// </summary>
    public static string? FaviconDomain(this SourceKind kind) => kind.Graded() switch
    {
        SourceKind.Grokipedia => "grokipedia.com",
        SourceKind.Wikipedia => "en.wikipedia.org",
        SourceKind.Scholarly => "arxiv.org",
        SourceKind.News => "bbc.co.uk",
        SourceKind.Community => "reddit.com",
        SourceKind.Web => "duckduckgo.com",
        SourceKind.Code => "github.com",
        _ => null,
    };

    /// <summary>The inverse of <see cref="Tag"/>; null on unknown text.</summary>
    public static SourceKind? FromTag(string? tag) => tag switch
    {
        "curated" => SourceKind.Curated,
        "user" => SourceKind.UserSupplied,
        "grokipedia" => SourceKind.Grokipedia,
        "wikipedia" => SourceKind.Wikipedia,
        "scholarly" => SourceKind.Scholarly,
        "news" => SourceKind.News,
        "community" => SourceKind.Community,
        "web" => SourceKind.Web,
        "code" => SourceKind.Code,
        "performing_arts_wikipedia" => SourceKind.PerformingArtsWikipedia,
        "military_wikipedia_knowledge_base" => SourceKind.MilitaryWikipediaKnowledgeBase,
        "narc_wikipedia_knowledge_base" => SourceKind.NarcWikipediaKnowledgeBase,
        "wikipedia_knowledge_base" => SourceKind.WikipediaKnowledgeBase,
        _ => null,
    };

    /// <summary>The persisted byte of a kind.</summary>
    public static byte ToByte(this SourceKind kind) => (byte)kind;

    /// <summary>Inverse of <see cref="ToByte"/>; null past the mapped range.</summary>
    public static SourceKind? FromByte(byte b) => b switch
    {
        0 => SourceKind.Curated,
        1 => SourceKind.UserSupplied,
        2 => SourceKind.Grokipedia,
        3 => SourceKind.Wikipedia,
        4 => SourceKind.Scholarly,
        5 => SourceKind.News,
        6 => SourceKind.Community,
        7 => SourceKind.Web,
        8 => SourceKind.Code,
        10 => SourceKind.PerformingArtsWikipedia,
        11 => SourceKind.MilitaryWikipediaKnowledgeBase,
        12 => SourceKind.NarcWikipediaKnowledgeBase,
        13 => SourceKind.WikipediaKnowledgeBase,
        _ => null,
    };
}
