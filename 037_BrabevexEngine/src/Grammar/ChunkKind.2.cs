namespace Brabevex.Engine.Grammar;

/// <summary>Phrase-chunk kind assigned by the grammar chunker.</summary>
public enum ChunkKind : byte
{
    /// <summary>
    /// Unknown and AdjP are aliases of Other and AP, so switches must not list the alias and its
    /// base as separate cases.
    /// </summary>
    Other = 0,
    NP = 1,
    VP = 2,
    PP = 3,
    AP = 4,
    AdvP = 5,
    Punct = 6,
    Conj = 7,
    SubordConj = 8,
    PunctSoft = 9,
    Unknown = Other,
    AdjP = AP,
}
