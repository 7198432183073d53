namespace AlnoVio.Indexing;

/// <summary>Receives index entries in key order; returning <c>false</c> stops the walk.</summary>
public interface IEntryVisitor
{
    bool Visit(ReadOnlySpan<byte> key, ReadOnlySpan<byte> value);
}
