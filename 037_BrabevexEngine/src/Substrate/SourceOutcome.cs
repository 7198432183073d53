namespace Brabevex.Engine.Substrate;

/// <summary>What consulting a source yielded.</summary>
public enum SourceOutcome
{
    /// <summary>
    /// Zero is Corroborated, so a default value reads as corroboration; set outcomes explicitly.
    /// </summary>
    Corroborated = 0,
    Contradicted = 1,
    NoYield = 2,
}
