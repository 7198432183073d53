namespace AlnoVio.Transactions;

/// <summary>
/// Cancellation and time limit for the statement a connection is running.
///
/// <para>The budget is <b>absolute</b>, taken once when the statement is
/// admitted (<see cref="Begin"/>).</para>
///
/// <para>Evaluation is pull-based: the limit is checked where rows are
/// produced, not raced against a timer thread.</para>
/// </summary>
public sealed class StatementInterrupt
{
    /// <summary>How often the limit is re-read. A power of two, so the test is a mask.</summary>
    public const int Interval = 1024;

    private long _deadline;      // Environment.TickCount64 when the statement must stop; 0 = unlimited
    private volatile bool _cancelled;
    private int _checks;
    private TimeSpan _limit;
    private int _depth;

    /// <summary>True when a cancellation is pending or a time limit is set.</summary>
    public bool IsArmed => _cancelled || _deadline != 0;

    /// <summary>Disarms for the next statement.</summary>
    public void Reset()
    {
        _deadline = 0;
        _limit = default;
        _cancelled = false;
        _checks = 0;
        _depth = 0;
    }

    /// <summary>
    /// Arms for a statement that may run for at most <paramref name="limit"/>
    /// (zero means unlimited), returning the arming that was in effect. The
    /// caller restores it with <see cref="End"/>, so a statement run from inside
    /// another neither disarms its caller nor stretches the outer budget.
    /// </summary>
    /// <remarks>
    /// The scope is a value rather than a <c>using</c>-disposable, so no
    /// allocation is made per statement.
    /// </remarks>
    public Scope Begin(TimeSpan limit)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, TimeSpan.Zero);

        // The current arming is captured before it is overwritten, so End can put the outer
        // statement back.
        var previous = new Scope(_deadline, _limit, _cancelled);
        // Rounding up means a partial millisecond counts as a whole one, for example 1.5 ms
        // becomes 2 ms. TickCount64 is not affected by wall-clock changes.
        long deadline = limit == TimeSpan.Zero ? 0 : Environment.TickCount64 + (long)Math.Ceiling(limit.TotalMilliseconds);
        if (_deadline != 0 && (deadline == 0 || _deadline < deadline))
        {
            deadline = _deadline;
            limit = _limit;
        }
        _deadline = deadline;
        _limit = limit;
        // A cancellation pending on the outer statement does not reach the inner one. End restores
        // it.
        _cancelled = false;
        _checks = 0;
        _depth++;
        return previous;
    }

    /// <summary>Restores the arming <paramref name="scope"/> captured.</summary>
    public void End(in Scope scope)
    {
        _deadline = scope.Deadline;
        _limit = scope.Limit;
        // A cancellation that arrived while a nested statement ran stays pending for the outer one.
        _depth--;
        _cancelled = scope.Cancelled || (_depth > 0 && _cancelled);
        // The counter restarts, so the next clock read comes a full Interval after restoring.
        _checks = 0;
    }

    /// <summary>Cancels the statement at its next check.</summary>
    public void Cancel() => _cancelled = true;

    /// <summary>
    /// Called by operators once per row produced.
    ///
    /// The common case is two comparisons, so a query without a limit pays
    /// effectively nothing. The clock is read once per <see cref="Interval"/> rows.
    /// </summary>
    public void ThrowIfRequested()
    {
        // Cancellation is checked on every call, ahead of the deadline, so the interval never
        // delays it.
        if (_cancelled)
            throw new StatementCancelledException();
        if (_deadline == 0)
            return;

        // The clock is read on the 1024th, 2048th and later calls. A statement can therefore
        // overrun its limit by up to 1023 rows of work.
        if ((++_checks & (Interval - 1)) != 0)
            return;

        if (Environment.TickCount64 >= _deadline)
            throw new StatementCancelledException(
                $"the statement was stopped after the {_limit.TotalSeconds:0.###}s it was allowed; " +
                "raise the limit if it needs longer, or narrow what it reads",
                timedOut: true);
    }

    /// <summary>One arming, captured by <see cref="Begin"/> and restored by <see cref="End"/>.</summary>
    public readonly record struct Scope(long Deadline, TimeSpan Limit, bool Cancelled);
}
