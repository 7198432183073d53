using Elvitia.Srv.Abstractions.Analytics;

namespace Elvitia.Srv.Core.Analytics;

/// <summary>
/// Drains the capture ring and rolls segments.
/// <para>
/// Each pass reads events out of the ring in order and writes them as one block to the open
/// segment. A segment is sealed when it is due to roll or when a flush has been requested, and
/// the store's backlog is trimmed after every seal.
/// </para>
/// </summary>
public sealed class AnalyticsDrainPump : IDisposable
{
    private readonly AnalyticsRing _ring;
    private readonly SegmentStore _store;
    private readonly AnalyticsOptions _options;
    private readonly TimeProvider _clock;
    private readonly RequestEvent[] _buffer;

    private OpenSegment? _current;
    private long _droppedAtSegmentStart;
    private volatile bool _flushRequested;

    /// <summary>
    /// Initializes a new instance of the <see cref="AnalyticsDrainPump"/> class.
    /// </summary>
    /// <param name="ring">The ring being drained.</param>
    /// <param name="store">Where sealed segments are published.</param>
    /// <param name="clock">The clock; injectable so roll-over is testable without waiting.</param>
    public AnalyticsDrainPump(AnalyticsRing ring, SegmentStore store, TimeProvider? clock = null)
    {
        _ring = ring ?? throw new ArgumentNullException(nameof(ring));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _options = store.Options;
        _clock = clock ?? TimeProvider.System;
        // Sized once. A pass drains at most DrainBatchSize events, so no block holds more than
        // that.
        _buffer = new RequestEvent[_options.DrainBatchSize];
        // The baseline is taken here, so the first sealed segment counts only drops since this
        // pump was built.
        _droppedAtSegmentStart = _ring.Dropped;

        _store.RecoverOrphans();
    }

    /// <summary>Gets the number of segments sealed by this pump.</summary>
    public int SegmentsSealed { get; private set; }

    /// <summary>Gets the number of events written to segments by this pump.</summary>
    public long EventsWritten { get; private set; }

    /// <summary>Gets a value indicating whether a segment is currently open.</summary>
    public bool HasOpenSegment => _current is not null;

    /// <summary>Gets the ring's running drop count.</summary>
    public long Dropped => _ring.Dropped;

    /// <summary>
    /// Gets the count of sealed segments currently held by the store.
    /// </summary>
    public int PendingSegments => _store.ListSealed().Count;

    /// <summary>Asks the pump to seal its open segment on the next pass, whatever its size.</summary>
    public void RequestFlush() => _flushRequested = true;

    /// <summary>
    /// Performs one drain-and-roll pass.
    /// </summary>
    /// <returns>The number of events moved into segments.</returns>
    public int PumpOnce()
    {
        int drained = _ring.Drain(_buffer);

        if (drained > 0)
        {
            // A segment is opened only once there is something to write, so idle passes create no
            // file.
            _current ??= OpenSegment();
            _current.Writer.WriteBlock(_buffer.AsSpan(0, drained));
            EventsWritten += drained;
        }

        DateTimeOffset now = _clock.GetUtcNow();

        if (_current is not null && (_flushRequested || _current.ShouldRoll(_options, now)))
        {
            if (_current.EventCount > 0)
            {
                SealCurrent();
            }
            else if (_flushRequested)
            {
                // An empty flush request is simply satisfied by there being nothing to seal.
                _flushRequested = false;
            }
        }

        return drained;
    }

    /// <summary>Seals the open segment, if there is one.</summary>
    public void SealCurrent()
    {
        if (_current is null)
        {
            return;
        }

        // Drops are a running total on the ring, so each footer records the difference since the
        // last seal. A baseline of 100 and a current total of 130 records 30.
        long dropped = _ring.Dropped - _droppedAtSegmentStart;
        _droppedAtSegmentStart = _ring.Dropped;

        _current.Seal(dropped);
        _current = null;
        _flushRequested = false;
        SegmentsSealed++;

        _store.TrimBacklog();
    }

    /// <summary>
    /// Seals the open segment with everything currently in the ring, used on a clean stop so a
    /// short-lived node still leaves its telemetry behind.
    /// </summary>
    public void Complete()
    {
        // Keeps draining until a pass comes back empty, then seals whatever is open even if it is
        // not due to roll.
        while (PumpOnce() > 0)
        {
        }

        SealCurrent();
    }

    private OpenSegment OpenSegment() => _store.Open();

    /// <inheritdoc/>
    public void Dispose()
    {
        try
        {
            Complete();
        }
        catch (IOException)
        {
            // The data directory went away underneath us: there is nowhere left to write to.
        }

        // Complete leaves no open segment when it succeeds, so this only releases one whose seal
        // failed with an IOException.
        _current?.Dispose();
    }
}
