using AlnoVio.Primitives;

namespace AlnoVio.Heap;

/// <summary>Receives the body of a version just before vacuum prunes it.</summary>
public delegate void PrunedVersion(Rid rid, ReadOnlySpan<byte> body);
