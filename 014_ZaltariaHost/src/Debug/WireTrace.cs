using Zaltaria.Host.Orc;

namespace Zaltaria.Host.Debug;

/// <summary>One frame seen on the desktop hub link.</summary>
public sealed record WireTraceEntry(long Seq, DateTimeOffset AtUtc, string Dir, string Channel, int Bytes, string Summary);

/// <summary>
/// Ring buffers of the last frames on the hub link: 1000 inbound, 1000 outbound and 1000 media
/// frames, read by <c>/debug/wire</c>.
/// </summary>
public sealed class WireTrace
{
    public const int Cap = 1000;
    private readonly object _gate = new();
    private readonly Queue<WireTraceEntry> _in = new();
    private readonly Queue<WireTraceEntry> _out = new();
    private readonly Queue<WireTraceEntry> _media = new();
    private long _seq;

    /// <summary>Records a frame; <paramref name="dir" /> is "in" or "out", media frames go to their own buffer.</summary>
    public void Record(string dir, string channel, int bytes, string summary)
    {
        lock (_gate)
        {
            var entry = new WireTraceEntry(++_seq, DateTimeOffset.UtcNow, dir, channel, bytes, summary);
            var queue = channel == "media" ? _media : dir == "out" ? _out : _in;
            queue.Enqueue(entry);
            while (queue.Count > Cap)
            {
                queue.Dequeue();
            }
        }
    }

    public object Snapshot(OrcMuxStatus mux, string listenUrl, string? lanUrl, string? dir, string? channel, long after, int limit)
    {
        List<WireTraceEntry> entries;
        lock (_gate)
        {
            entries = _in.Concat(_out).Concat(_media)
                .Where(e => e.Seq > after)
                .Where(e => dir is null || string.Equals(e.Dir, dir, StringComparison.OrdinalIgnoreCase))
                .Where(e => channel is null || string.Equals(e.Channel, channel, StringComparison.OrdinalIgnoreCase))
                .OrderBy(e => e.Seq)
                .ToList();
        }
        if (limit > 0 && entries.Count > limit)
        {
            entries = entries.GetRange(entries.Count - limit, limit);
        }
        return new
        {
            connected = mux.IsConnected,
            framesPerSecond = mux.FramesPerSecond,
            listenUrl,
            lanUrl,
            last = entries.Count == 0 ? after : entries[^1].Seq,
            entries,
        };
    }

    public void Clear()
    {
        lock (_gate)
        {
            _in.Clear();
            _out.Clear();
            _media.Clear();
        }
    }
}
