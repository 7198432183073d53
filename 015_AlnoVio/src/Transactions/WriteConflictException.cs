namespace AlnoVio.Transactions;

/// <summary>
/// Thrown when a row was changed by a concurrent transaction that has not rolled back.
/// </summary>
public sealed class WriteConflictException : Exception
{
    public WriteConflictException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Supplies the default message for a throw site that has no detail to add.
    /// </summary>
    public WriteConflictException()
        : base("this row was changed by a concurrent transaction")
    {
    }

    public WriteConflictException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
