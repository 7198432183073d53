using AlnoVio.Primitives;
using AlnoVio.Records;

namespace AlnoVio.Heap;

/// <summary>
/// The heap's <see cref="IPayloadOverflow"/>: it streams a payload into a
/// blob chain and writes the chain's reference in the payload's place, so
/// the record that references it is written after the spill returned --
/// the chain's first page is already known.
/// </summary>
public sealed class OverflowPayloadWriter : IPayloadOverflow
{
    private readonly OverflowStore _store;
    private readonly Xid _writer;
    private readonly int _pageSize;

    public OverflowPayloadWriter(OverflowStore store, Xid writer, int pageSize)
    {
        _writer = writer;
        _pageSize = pageSize;

        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public int InlineLimit => OverflowStore.InlineThreshold(_pageSize);
    public int ReferenceSize => BlobRef.Size;

    /// <summary>
    /// Always writes a fresh chain; the reference span must hold at least BlobRef.Size bytes or
    /// encoding the reference throws.
    /// </summary>
    public void Spill(ReadOnlySpan<byte> payload, Span<byte> reference)
        => _store.Write(_writer, payload).Write(reference);

    /// <summary>
    /// Opts into copy-on-write spilling: when the previous record pointed
    /// at an overflow chain, an unchanged payload re-links that chain
    /// instead of writing an identical copy. Records without a previous
    /// chain write fresh as usual.
    /// </summary>
    public void Spill(ReadOnlySpan<byte> payload, ReadOnlySpan<byte> previousReference, Span<byte> reference)
    {
        // Any other length, an empty span included, means there is no previous chain, so the
        // payload is written fresh. When the previous chain differs, it is not freed here.
        if (previousReference.Length == BlobRef.Size) {
            var previous = BlobRef.Read(previousReference);
            _store.WriteCopyOnWrite(_writer, payload, previous).Write(reference);
            return;
        }

        Spill(payload, reference);
    }
}
