using System.Collections.Concurrent;
using Elvitia.Srv.Abstractions.Admin;

namespace Elvitia.Srv.Host.Logging;

/// <summary>
/// The process's outgoing log entries (host logs, site captures, access errors, entries relayed by
/// workers) waiting for <see cref="LogShipperService"/>. Bounded: when nothing ships them, the
/// oldest are dropped first.
/// </summary>
public sealed class HostLogBuffer
{
    public const int Capacity = 10_000;

    private readonly ConcurrentQueue<LogEntry> _queue = new();
    private long _dropped;

    /// <summary>Entries dropped because the buffer was full.</summary>
    public long Dropped => Interlocked.Read(ref _dropped);

    public int Count => _queue.Count;

    public void Enqueue(LogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        _queue.Enqueue(entry.Id is null ? entry with { Id = Guid.NewGuid().ToString("N") } : entry);
        while (_queue.Count > Capacity && _queue.TryDequeue(out _))
        {
            Interlocked.Increment(ref _dropped);
        }
    }

    /// <summary>Takes up to <paramref name="max"/> entries, oldest first.</summary>
    public IReadOnlyList<LogEntry> Drain(int max)
    {
        var batch = new List<LogEntry>(Math.Min(max, _queue.Count));
        while (batch.Count < max && _queue.TryDequeue(out var entry))
        {
            batch.Add(entry);
        }
        return batch;
    }

    /// <summary>Puts a batch that could not be shipped back in front of newer entries' turn.</summary>
    public void Requeue(IReadOnlyList<LogEntry> batch)
    {
        foreach (var entry in batch)
        {
            Enqueue(entry);
        }
    }
}
