namespace AlnoVio.Transactions;

/// <summary>
/// A statement was stopped — either because it was cancelled, or because it
/// ran past the time limit it was allowed.
/// </summary>
public sealed class StatementCancelledException : Exception
{
    public StatementCancelledException(string message, bool timedOut) : base(message)
    {
        TimedOut = timedOut;
    }

    /// <summary>
    /// A caller's cancellation is reported as not timed out.
    /// </summary>
    public StatementCancelledException() : this("the statement was cancelled by its caller", timedOut: false)
    {
    }

    public StatementCancelledException(string message) : this(message, timedOut: false)
    {
    }

    /// <summary>
    /// This constructor does not chain to the flagged one, so TimedOut stays false.
    /// </summary>
    public StatementCancelledException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// True when the statement's time limit stopped it, rather than a request
    /// to stop it.
    /// </summary>
    public bool TimedOut { get; }
}
