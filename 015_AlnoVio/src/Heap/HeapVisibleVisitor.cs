namespace AlnoVio.Heap;

/// <summary>Receives the bytes of a visible version while its page is latched.</summary>
public delegate void HeapVisibleVisitor(ReadOnlySpan<byte> record);
