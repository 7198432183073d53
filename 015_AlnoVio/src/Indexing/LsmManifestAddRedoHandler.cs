using System;
using AlnoVio.Paging;
using AlnoVio.Recovery;
using AlnoVio.Wal;
using AlnoVio.Primitives;

namespace AlnoVio.Indexing;

/// <summary>
/// Redo for <see cref="WalRecordType.LsmFlushCommit"/> — one addition to the manifest: inserts the encoded
/// <see cref="LsmRunDescriptor"/> the payload carries into a manifest page.
/// </summary>
public sealed class LsmManifestAddRedoHandler : IRedoHandler
{
    public WalRecordType Type => WalRecordType.LsmFlushCommit;

    public void Apply(ReadOnlySpan<byte> payload, Span<byte> page)
    {
        var slotted = new SlottedPage(page);

        // The addition was logged only after the page was seen to have room for it, so a record that does not fit
        // means the log and the page have diverged.
        if(slotted.TryInsert(payload) < 0)
            throw new InvalidOperationException("redo of a manifest addition found no room on the page; the log and the page have diverged");

        // The checksum is recomputed after the insert so the page verifies with its new contents.
        slotted.Header.UpdateChecksum();
    }
}
