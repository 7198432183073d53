namespace Brabevex.Engine.Substrate;

/// <summary>The class of a stored fact.</summary>
public enum FactClass : byte
{
    /// <summary>
    /// Zero is Curated, so a default-initialized fact reads as curated.
    /// </summary>
    Curated = 0,
    KindStructural = 1,
    Causal = 2,
    EntityStructural = 3,
    Episodic = 4,
}
