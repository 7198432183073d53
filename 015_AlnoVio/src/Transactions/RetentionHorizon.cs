using AlnoVio.Primitives;

namespace AlnoVio.Transactions;

/// <summary>
/// Holds the vacuum horizon back by a wall-clock window. The next transaction
/// identifier is sampled over time, and the horizon may only advance to an
/// identifier that was next at least <see cref="Window"/> ago — never above the
/// live horizon.
/// </summary>
public sealed class RetentionHorizon
{
    private const int SamplesPerWindow = 32;

    private readonly TimeSpan _window;
    private readonly long _interval;
    private readonly Lock _gate = new();
    private readonly Queue<(long When, Xid Watermark)> _samples = new();
    private Xid _mark;
    private long _lastSample;
    private bool _sampled;

    public RetentionHorizon(TimeSpan window)
    {
        _window = window;
        // A one-hour window is 36,000,000,000 ticks, which gives one sample every 1,125,000,000
        // ticks (112.5 s). Max keeps the interval at least one tick for tiny windows.
        _interval = Math.Max(1, window.Ticks / SamplesPerWindow);
    }

    public TimeSpan Window => _window;
    public bool IsEnabled => _window > TimeSpan.Zero;

    /// <summary>Watermarks currently held for the clock.</summary>
    public int SampleCount { get { lock (_gate) return _samples.Count; } }

    /// <summary>Highest watermark that has aged past the window so far.</summary>
    public Xid Mark { get { lock (_gate) return _mark; } }

    /// <summary>
    /// Returns the horizon a vacuum should actually prune against: never above
    /// <paramref name="liveHorizon"/>.
    /// </summary>
    public Xid Clamp(Xid liveHorizon, Xid nextXid, long nowTicks)
    {
        if (!IsEnabled) return liveHorizon;

        lock (_gate)
        {
            // The first call always samples. After that, a sample is taken at most once per
            // interval.
            if (!_sampled || nowTicks - _lastSample >= _interval)
            {
                _samples.Enqueue((nowTicks, nextXid));
                _lastSample = nowTicks;
                _sampled = true;
            }

            var cutoff = nowTicks - _window.Ticks;
            // Samples are dequeued in arrival order once they are at or before the cutoff. _mark
            // only ever rises.
            while (_samples.Count > 0 && _samples.Peek().When <= cutoff)
            {
                var (_, watermark) = _samples.Dequeue();
                if (watermark.Value > _mark.Value) _mark = watermark;
            }

            // Until a sample has aged past the window, the mark keeps its initial value.
            return _mark.Value < liveHorizon.Value ? _mark : liveHorizon;
        }
    }

    public Xid Clamp(Xid liveHorizon, Xid nextXid) => Clamp(liveHorizon, nextXid, DateTimeOffset.UtcNow.UtcTicks);
}
