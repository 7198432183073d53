using System.Security.Cryptography;
using System.Text;
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.External.Federation;

/// <summary>
/// A single-worker background publisher: <see cref="Schedule"/> is fire-and-forget and coalesces,
/// so a synchronous query path never waits on federation I/O and never doubles up on overlapping
/// work.
/// </summary>
public sealed class BackgroundGapPublisher
{
    private readonly string _instanceId;
    private readonly ICapabilityGapFederation _channel;
    private CapabilityGapStore? _pending;
    private Task? _inflight;
    private readonly object _gate = new();

    public BackgroundGapPublisher(string instanceId, ICapabilityGapFederation channel)
    {
        _instanceId = instanceId ?? throw new ArgumentNullException(nameof(instanceId));
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
    }

    /// <summary>
    /// A stable instance identifier: the first 16 hex characters of the SHA-256 hash of
    /// <paramref name="seed"/>, so the same seed yields the same identifier across restarts.
    /// </summary>
    public static string StableInstanceId(string seed)
    {
        ArgumentNullException.ThrowIfNull(seed);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        // SHA-256 yields 32 bytes, which is 64 hex characters; the first 16 cover 8 bytes of the
        // hash, in uppercase.
        return Convert.ToHexString(hash)[..16];
    }

    /// <summary>
    /// Schedules a publish of <paramref name="store"/>, replacing any pending snapshot, and
    /// returns the in-flight worker task (reused if work is already in flight).
    /// </summary>
    public Task Schedule(CapabilityGapStore store)
    {
        // A null store is ignored and reported as already done.
        if (store is null) return Task.CompletedTask;
        lock (_gate)
        {
            // Only the latest snapshot is kept, so several calls made while a publish runs
            // collapse into one further publish.
            _pending = store;
            // Kick a worker only if none is running; it drains successive snapshots back-to-back.
            _inflight ??= Task.Run(DrainAsync);
            return _inflight;
        }
    }

    private async Task DrainAsync()
    {
        while (true)
        {
            CapabilityGapStore snapshot;
            lock (_gate)
            {
                // Clearing _inflight under the same lock that Schedule uses ensures a snapshot
                // queued just before exit is either drained here or starts a new worker.
                if (_pending is null)
                {
                    _inflight = null;
                    break;
                }

                snapshot = _pending;
                _pending = null;
            }

            try
            {
                // The publish runs synchronously on a pool thread, so a slow channel delays later
                // snapshots but never the caller of Schedule.
                CapabilityGapFederator.Publish(_instanceId, snapshot, _channel);
            }
            catch
            {
                // A failed publish must never surface as a synchronous query failure.
            }

            // Yielding between iterations gives other pool work a turn when snapshots arrive
            // back-to-back.
            await Task.Yield();
        }
    }
}
