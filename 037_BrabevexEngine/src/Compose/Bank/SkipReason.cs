namespace Brabevex.Engine.Compose.Bank;

/// <summary>
/// Why a grammatically-seeded markov walk skipped a slot rather than placing a surface.
/// A hard sentence contract is now represented by compose's synchronous
/// <c>GrammarFitOracle</c>; these values stay as untraced skip reasons for unset,
/// non-walkable, or surface-unresolvable slots.
/// </summary>
public enum SkipReason : byte
{
    /// <summary>
    /// These reasons stay untraced; a hard sentence contract is handled by the grammar-fit oracle
    /// and not by this enum.
    /// </summary>
    RelativePronoun = 0,
    Empty = 1,
}
