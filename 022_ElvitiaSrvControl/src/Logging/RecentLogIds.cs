using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Data;

namespace Elvitia.Srv.Control.Logging;

/// <summary>
/// A bounded, shared memory of the log ids the control plane has already appended, so a
/// redelivered entry is not written to the store a second time.
/// </summary>
/// <remarks>
/// <para>
/// Ids are recorded only after the store append returns, so a failed append is never recorded and
/// stays retryable: a retry re-presents the same ids, finds them absent, and is appended.
/// </para>
/// <para>
/// <b>Bounded memory.</b> A fixed cap evicts the oldest recorded id once exceeded (FIFO by
/// insertion). The set is held in memory only and does not survive a restart.
/// </para>
/// <para>
/// <b>Concurrency.</b> A single <c>lock</c> guards the set and the insertion order together; the
/// store append (the <c>await</c>) happens outside the lock.
/// </para>
/// </remarks>
public sealed class RecentLogIds
{
    /// <summary>
    /// Default bound on the number of retained ids.
    /// </summary>
    public const int DefaultCapacity = 100_000;

    private readonly int capacity;
    /// <summary>
    /// _seen and _order always hold the same ids, and every change to them is made under _gate.
    /// </summary>
    private readonly HashSet<Guid> _seen = [];
    private readonly Queue<Guid> _order = new();
    private readonly object _gate = new();

    /// <param name="capacity">Maximum ids retained before the oldest is evicted (FIFO); must be
    /// positive.</param>
    public RecentLogIds(int capacity = DefaultCapacity) =>
        this.capacity = capacity > 0 ? capacity : throw new ArgumentOutOfRangeException(nameof(capacity));

    /// <summary>The number of ids currently retained (for tests and diagnostics).</summary>
    public int Count
    {
        get { lock (_gate) { return _seen.Count; } }
    }

    /// <summary>True when <paramref name="id"/> is in the recently-committed set.</summary>
    public bool Contains(string id)
    {
        // A malformed id is never reported as seen, so it is never declined.
        if (!TryParse(id, out var guid))
        {
            return false;
        }
        lock (_gate)
        {
            return _seen.Contains(guid);
        }
    }

    /// <summary>
    /// Marks each well-formed id in <paramref name="ids"/> as recorded, evicting the oldest once the
    /// capacity is exceeded. A malformed id is ignored. An id already in the set is left alone — its
    /// position in the FIFO does not move.
    /// </summary>
    public void Record(IEnumerable<string> ids)
    {
        lock (_gate)
        {
            foreach (var id in ids)
            {
                if (!TryParse(id, out var guid))
                {
                    continue;
                }
                // Add returns false for an id already held, so a repeat is neither enqueued nor
                // moved.
                if (_seen.Add(guid))
                {
                    _order.Enqueue(guid);
                    // At most one id is over the cap at a time. With capacity 3, recording a, b,
                    // c, d evicts a.
                    if (_order.Count > capacity)
                    {
                        // An evicted id counts as new again if it is redelivered later.
                        _seen.Remove(_order.Dequeue());
                    }
                }
            }
        }
    }

    /// <summary>
    /// Appends <paramref name="entries"/> to <paramref name="store"/>, skipping any entry whose id
    /// this process has already recorded and de-duplicating within the batch itself.
    /// </summary>
    /// <returns>
    /// How many entries were appended, and how many were skipped because their id was already seen.
    /// </returns>
    public async Task<(int Appended, int Declined)> AppendNewAsync(
        ILogStore store,
        IReadOnlyList<LogEntry> entries,
        CancellationToken cancellationToken)
    {
        // This tracks the first occurrence of each id within this batch only, so a repeat later in
        // the same batch is declined.
        var batchSeen = new HashSet<Guid>();
        var fresh = new List<LogEntry>(entries.Count);
        foreach (var entry in entries)
        {
            // An entry with a malformed id is passed through to the store unchanged.
            if (!TryParse(entry.Id, out var guid) || !Contains(entry.Id) && batchSeen.Add(guid))
            {
                // The entry is taken when its id is malformed, or when it is unseen and first in
                // this batch (&& binds tighter than ||).
                fresh.Add(entry);
            }
        }

        // For an empty or fully declined batch, the store is never called.
        if (fresh.Count > 0)
        {
            await store.AppendAsync(fresh, cancellationToken).ConfigureAwait(false);
            // Recording happens only once the append has returned. If AppendAsync throws, this
            // line is skipped and the ids stay retryable.
            Record(fresh.Select(static entry => entry.Id));
        }

        // Declined counts both ids seen before and repeats within the batch. For [a, a, b] with b
        // already recorded, the result is (1, 2).
        return (fresh.Count, entries.Count - fresh.Count);
    }

    private static bool TryParse(string? id, out Guid guid) =>
        Guid.TryParse(id, out guid);
}
