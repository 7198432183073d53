namespace Brabevex.Engine.Substrate;

/// <summary>Where a compound term came from.</summary>
public enum CompoundSource : byte
{
    /// <summary>
    /// Zero is Unknown, so missing provenance stays distinguishable from a real source.
    /// </summary>
    Unknown = 0,
    WikipediaTitle = 1,
    CorpusMined = 2,
    CuratedSeed = 3,
}
