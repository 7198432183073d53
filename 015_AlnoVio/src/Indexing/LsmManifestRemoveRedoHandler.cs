using System;
using System.Buffers.Binary;
using AlnoVio.Paging;
using AlnoVio.Recovery;
using AlnoVio.Wal;
using AlnoVio.Primitives;

namespace AlnoVio.Indexing;

/// <summary>
/// Redo for <see cref="WalRecordType.LsmCompact"/> — removal of the run whose encoded
/// <see cref="LsmRunDescriptor"/> carries the sequence number in the payload.
/// </summary>
public sealed class LsmManifestRemoveRedoHandler : IRedoHandler
{
    public WalRecordType Type => WalRecordType.LsmCompact;

    public void Apply(ReadOnlySpan<byte> payload, Span<byte> page)
    {
        // The first eight bytes, little-endian, as LsmManifest.Remove writes them.
        var sequence = BinaryPrimitives.ReadInt64LittleEndian(payload);
        var slotted = new SlottedPage(page);

        for(var slot = 0; slot < slotted.Header.SlotCount; slot++)
        {
            // Slots that do not read are skipped rather than ending the scan.
            if(!slotted.TryRead(slot, out var candidate)) continue;
            if(LsmRunDescriptor.SequenceOf(candidate) != sequence) continue;

            // Only the first slot carrying the sequence is removed.
            slotted.TryDelete(slot);
            break;
        }

        // Recomputed whether or not a slot matched.
        slotted.Header.UpdateChecksum();
    }
}
