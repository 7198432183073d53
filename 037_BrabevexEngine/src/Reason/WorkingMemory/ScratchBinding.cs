namespace Brabevex.Engine.Reason.WorkingMemory;

/// <summary>
/// One live slot binding in <see cref="WorkingMemoryScratch"/>: the slot, the value it holds, why
/// it was bound, the caller's hop index, an optional lineage note, and the scratch's internal
/// recency sequence (used for eviction).
/// </summary>
public sealed record ScratchBinding(
    string Slot,
    string Value,
    ScratchBindingKind Kind,
    int HopIndex,
    string? Provenance,
    int sequence)
{
    /// <summary>Monotonic bind sequence; lower = bound longer ago.</summary>
    public int Sequence { get; } = sequence;
}
