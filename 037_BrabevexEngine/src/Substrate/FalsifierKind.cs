namespace Brabevex.Engine.Substrate;

/// <summary>What, if anything, falsifies a claim.</summary>
public enum FalsifierKind : byte
{
    /// <summary>
    /// Zero is None, so a default value means nothing falsifies the claim.
    /// </summary>
    None = 0,
    ContraryEdge = 1,
    CompetingSlotValue = 2,
}
