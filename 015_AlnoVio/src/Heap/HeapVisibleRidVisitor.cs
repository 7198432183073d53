using AlnoVio.Primitives;

namespace AlnoVio.Heap;

/// <summary>Receives a visible version and its row id; returning <c>false</c> stops the walk.</summary>
public delegate bool HeapVisibleRidVisitor(Rid rid, ReadOnlySpan<byte> record);
