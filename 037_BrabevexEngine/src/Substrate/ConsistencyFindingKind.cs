namespace Brabevex.Engine.Substrate;

/// <summary>The kind of inconsistency a consistency check found.</summary>
public enum ConsistencyFindingKind : byte
{
    /// <summary>
    /// Byte-backed with explicit values; append new kinds instead of renumbering.
    /// </summary>
    ContraryPair = 0,
    FunctionalSlotConflict = 1,
}
