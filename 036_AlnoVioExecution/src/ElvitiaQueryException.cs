/*
 * Exception for query failures that carries a read-only list of SQL diagnostics; constructors
 * given no list set it to an empty array.
 */
using AlnoVio.Sql.Syntax;

namespace AlnoVio.Execution;

public sealed class ElvitiaQueryException : Exception
{
    public ElvitiaQueryException(string message, IReadOnlyList<SqlDiagnostic> diagnostics) : base(message)
        => Diagnostics = diagnostics;
    public ElvitiaQueryException(string message) : base(message) => Diagnostics = Array.Empty<SqlDiagnostic>();
    public ElvitiaQueryException(string message, Exception innerException) : base(message, innerException)
        => Diagnostics = Array.Empty<SqlDiagnostic>();

    /// <summary>
    /// Holds exactly the list passed to the first constructor, not a copy.
    /// </summary>
    public IReadOnlyList<SqlDiagnostic> Diagnostics { get; }
}
