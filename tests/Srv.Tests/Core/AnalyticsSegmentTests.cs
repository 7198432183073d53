using System.Net;
using Elvitia.Srv.Abstractions.Analytics;
using Elvitia.Srv.Core.Analytics;

namespace Srv.Tests.Core;

public class AnalyticsSegmentTests
{
    /// <summary>
    /// The site number is used both as the runtime id and as the offset added to the timestamp, so
    /// each event is distinct and can be told apart after reading.
    /// </summary>
    private static RequestEvent Event(int site, ushort status) =>
        new(1_700_000_000_000_000 + site, site, 0, 9, 250, 200, 100, 5000, status,
            HttpMethodCode.Post, RequestOutcome.Completed, RequestFlags.None, 42u, 3u);

    [Fact]
    public void SegmentWriter_EventsReadBackEqual()
    {
        RequestEvent[] events = [Event(1, 200), Event(2, 503)];
        using var stream = new MemoryStream();
        using (var writer = new SegmentWriter(stream, "seg-a", 9, DateTimeOffset.UnixEpoch, leaveOpen: true))
        {
            writer.WriteBlock(events);
            writer.Seal(droppedEvents: 5);
        }

        // The writer was built with leaveOpen, so the stream is still usable here; it must be
        // rewound before the reader starts.
        stream.Position = 0;
        var read = SegmentReader.Read(stream);

        Assert.Equal(events, read.Events);
        Assert.Equal("seg-a", read.SegmentId);
        Assert.True(read.Sealed);
        Assert.Equal(5, read.DroppedEvents);
    }

    [Fact]
    public void SegmentReader_SkipsABlockWhoseChecksumFails()
    {
        using var stream = new MemoryStream();
        // This writer is disposed without Seal, so the segment must read back as unsealed.
        using (var writer = new SegmentWriter(stream, "seg-b", 1, DateTimeOffset.UnixEpoch, leaveOpen: true))
        {
            writer.WriteBlock([Event(1, 200)]);
            writer.WriteBlock([Event(2, 200)]);
        }

        var bytes = stream.ToArray();
        bytes[64 + 12] ^= 0xFF; // first byte of the first block's events
        var read = SegmentReader.Read(new MemoryStream(bytes));

        // Only the damaged block is dropped; the second block's event still reads back.
        Assert.Equal(1, read.CorruptBlocks);
        Assert.Equal(2, Assert.Single(read.Events).SiteRuntimeId);
        Assert.False(read.Sealed);
    }

    [Fact]
    public void SegmentReader_FlagsTruncationWhenACountWordIsDamaged()
    {
        using var stream = new MemoryStream();
        using (var writer = new SegmentWriter(stream, "seg-c", 1, DateTimeOffset.UnixEpoch, leaveOpen: true))
        {
            writer.WriteBlock([Event(1, 200)]);
            writer.WriteBlock([Event(2, 200)]);
        }

        var bytes = stream.ToArray();
        // Offset of the second block: a 64-byte prefix, the first block's 12-byte header, then its
        // one event. Writing int.MaxValue there gives a count far larger than the bytes that
        // remain.
        var second = 64 + 12 + System.Runtime.InteropServices.Marshal.SizeOf<RequestEvent>();
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(second), int.MaxValue);
        var read = SegmentReader.Read(new MemoryStream(bytes));

        Assert.True(read.Truncated);
        // Reading stops at the damaged block, but the intact first block is still returned.
        Assert.Equal(1, Assert.Single(read.Events).SiteRuntimeId);
    }

    [Fact]
    public void Recorder_RingAndDrainPump_ProduceASealedSegment()
    {
        var dir = Directory.CreateTempSubdirectory("srv-analytics-");
        try
        {
            var ring = new AnalyticsRing(1, 64);
            var recorder = new AnalyticsRecorder(ring);
            var store = new SegmentStore(new AnalyticsOptions { Directory = dir.FullName }, nodeRuntimeId: 4);
            // The duration is negative on purpose: the final assertion expects it stored as 0.
            var measurement = new RequestMeasurement
            {
                SiteRuntimeId = 7, StatusCode = 404, Method = AnalyticsRecorder.MethodOf("GET"),
                ClientAddress = IPAddress.Loopback, DurationMicros = -5,
            };
            Assert.True(recorder.Record(in measurement));

            using (var pump = new AnalyticsDrainPump(ring, store))
            {
                // Complete drains the ring into the store before disposal, so exactly one sealed
                // segment is expected.
                pump.Complete();
            }

            var file = Assert.Single(store.ListSealed());
            using var stream = File.OpenRead(file.Path);
            var evt = Assert.Single(SegmentReader.Read(stream).Events);
            Assert.Equal((7, (ushort)404, HttpMethodCode.Get, 0), (evt.SiteRuntimeId, evt.StatusCode, evt.Method, evt.DurationMicros));
            // The loopback address must still yield a non-zero client hash.
            Assert.NotEqual(0u, evt.ClientHash);
        }
        finally
        {
            dir.Delete(recursive: true);
        }
    }
}
