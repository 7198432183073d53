namespace Brabevex.Engine.Grammar;

/// <summary>One shallow chunk — a constituent cut inside a sentence.</summary>
public enum ChunkKind
{
    /// <summary>Noun phrase — determiner + noun run.</summary>
    NP = 0,

    /// <summary>Verb phrase — aux cluster + main verb, plus optional adverbs.</summary>
    VP = 1,

    /// <summary>Prepositional phrase — preposition + object NP.</summary>
    PP = 2,

    /// <summary>Adjective phrase — run of adjectives.</summary>
    AP = 3,

    /// <summary>Adverb phrase — run of adverbs.</summary>
    AdvP = 4,

    /// <summary>Coordinator run — "and" / "but" / "or" standing alone.</summary>
    Conj = 5,

    /// <summary>Subordinator — "because" / "while" / … and any clause attached to it.</summary>
    SubordConj = 6,

    /// <summary>Hard punctuation — sentence final or clause break.</summary>
    Punct = 7,

    /// <summary>Soft punctuation — clause-internal mark.</summary>
    PunctSoft = 8,

    /// <summary>Unclassified — drawn when no rule fits.</summary>
    Other = 9,
    Junk = 10,
    Unknown = Other,
}

/// <summary>Short-tag helpers for <see cref="ChunkKind"/>.</summary>
public static class ChunkKindExtensions
{
    /// <summary>Bracket tag used by <see cref="Chunk.Render"/> and diagnostics.</summary>
    public static string Tag(this ChunkKind kind) => kind switch
    {
        ChunkKind.NP       => "NP",
        ChunkKind.VP       => "VP",
        ChunkKind.PP       => "PP",
        ChunkKind.AP       => "AP",
        ChunkKind.AdvP     => "ADVP",
        ChunkKind.Conj     => "CONJ",
        ChunkKind.SubordConj => "SCONJ",
        ChunkKind.Punct    => "PUNCT",
        ChunkKind.PunctSoft => "COMMA",
        _                  => "UNK",
    };
}
