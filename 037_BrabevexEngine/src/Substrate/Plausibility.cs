namespace Brabevex.Engine.Substrate;

/// <summary>Whether a claim fits the facts already held.</summary>
public enum Plausibility : byte
{
    /// <summary>
    /// Zero is Plausible, so a default value reads as no contradiction.
    /// </summary>
    Plausible = 0,
    ContradictsHeldFact = 1,
}
