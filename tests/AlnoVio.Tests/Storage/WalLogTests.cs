using System.Buffers.Binary;
using AlnoVio.Primitives;
using AlnoVio.Storage;
using AlnoVio.Wal;

namespace AlnoVio.Tests.Storage;

public sealed class WalLogTests : IDisposable
{
    /// <summary>
    /// Segments are 64 KiB, and 1000 records with a 96-byte payload each come to more than 96,000
    /// bytes, so writing has to rotate at least once.
    /// </summary>
    private const long SegmentSize = 64 * 1024;
    private const int Records = 1000;
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "alnovio-wal-" + Guid.NewGuid().ToString("N"));
    private readonly Guid _dbId = Guid.NewGuid();

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    private async Task WriteRecordsAsync(IStorageEnvironment env)
    {
        await using var wal = await WalManager.CreateAsync(env, SegmentSize, _dbId, DurabilityLevel.Batch, spareTarget: 2);
        var payload = new byte[96];
        for (int i = 0; i < Records; i++)
        {
            // The record index goes in the first four payload bytes, so the scan can check the
            // order.
            BinaryPrimitives.WriteInt32LittleEndian(payload, i);
            Assert.NotEqual(Lsn.Invalid, wal.Append(WalRecordType.HeapInsert, new Xid((ulong)i + 1), PageId.None,
                Lsn.Invalid, WalRecordFlags.None, payload));
        }
        await wal.FlushThroughAsync(wal.FilledThrough);
        Assert.Equal(wal.FilledThrough, wal.FlushedThrough);
        Assert.True(wal.Rotations >= 1);
    }

    private ValueTask<WalScanResult> ScanAsync(IStorageEnvironment env, List<int> seen) =>
        WalLogReader.ScanAsync(env, SegmentSize, _dbId, new Lsn(WalSegmentHeader.HeaderSize), (in WalRecordView r) =>
        {
            seen.Add(BinaryPrimitives.ReadInt32LittleEndian(r.Payload));
            return true;
        });

    [Fact]
    public async Task Records_written_across_segments_scan_back_and_reopen_raises_epoch()
    {
        await using (var env = new FileStorageEnvironment(_dir))
        {
            await WriteRecordsAsync(env);
            var seen = new List<int>();
            WalScanResult result = await ScanAsync(env, seen);
            Assert.Equal(Records, result.RecordsRead);
            Assert.Equal(Enumerable.Range(0, Records), seen);
        }

        await using (var env = new FileStorageEnvironment(_dir))
        {
            await using var wal = await WalManager.OpenAsync(env, SegmentSize, _dbId);
            long number = wal.Current.SegmentNumber;
            await using IStorageDevice device = await env.OpenAsync(WalManager.NameOf(number), StorageOpenMode.ReadOnly);
            var header = new byte[WalSegmentHeader.HeaderSize];
            await device.ReadExactAsync(0, header);
            Assert.True(WalSegmentHeader.TryRead(header, number, _dbId, out var parsed, out _));
            // The log is created once and reopened once, so the current segment reads epoch 2.
            Assert.Equal(2u, parsed.Epoch);
        }
    }

    [Fact]
    public async Task A_damaged_record_ends_the_whole_scan()
    {
        await using var env = new FileStorageEnvironment(_dir);
        await WriteRecordsAsync(env);
        // Flip one payload byte of record 10 in the first segment.
        long offset = WalSegmentHeader.HeaderSize + 10L * WalRecord.SizeFor(96) + WalRecord.HeaderSize + 5;
        await using (IStorageDevice seg = await env.OpenAsync(WalManager.NameOf(0), StorageOpenMode.OpenExisting))
        {
            var b = new byte[1];
            await seg.ReadExactAsync(offset, b);
            b[0] ^= 0xFF;
            await seg.WriteAsync(offset, b);
        }

        var seen = new List<int>();
        WalScanResult result = await ScanAsync(env, seen);
        Assert.Equal(WalScanStopReason.ChecksumMismatch, result.StopReason);
        // The scan stops at the damaged record, so records 0–9 come back and nothing after them,
        // even from later segments.
        Assert.Equal(10, result.RecordsRead);
        Assert.Equal(Enumerable.Range(0, 10), seen);
    }
}
