using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Syntax;

namespace AlnoVio.Execution;

/// <summary>
/// A transaction-control SQL command (see <see cref="TransactionControlKind"/>), recognised
/// from its text. <see cref="Savepoint"/> is the savepoint name for
/// <c>SAVEPOINT</c>, a <c>ROLLBACK</c> that names one, and <c>RELEASE</c>; otherwise null.
/// </summary>
public readonly record struct TransactionControl(
    TransactionControlKind Kind,
    string? Savepoint)
{
    /// <summary>
    /// Recognises <paramref name="sql"/> as a transaction-control command, or
    /// returns null when it isn't one.
    /// </summary>
    public static TransactionControl? Of(string sql)
    {
        ArgumentNullException.ThrowIfNull(sql);
        // This prefix test keeps ordinary statements away from the parser. It skips only leading
        // whitespace and matches keywords as prefixes, so longer words that start with one of them
        // still reach the parser.
        if (!sql.AsSpan().TrimStart().StartsWith("BEGIN", StringComparison.OrdinalIgnoreCase)
            && !sql.AsSpan().TrimStart().StartsWith("COMMIT", StringComparison.OrdinalIgnoreCase)
            && !sql.AsSpan().TrimStart().StartsWith("ROLLBACK", StringComparison.OrdinalIgnoreCase)
            && !sql.AsSpan().TrimStart().StartsWith("SAVEPOINT", StringComparison.OrdinalIgnoreCase)
            && !sql.AsSpan().TrimStart().StartsWith("RELEASE", StringComparison.OrdinalIgnoreCase))
            return null;

        var statement = SqlParser.ParseStatement(sql);
        // Any parsed statement that is not one of these five yields null. A ROLLBACK without a
        // savepoint name leaves Savepoint null.
        return statement switch
        {
            BeginTransactionStatement => new TransactionControl(TransactionControlKind.Begin, null),
            CommitStatement => new TransactionControl(TransactionControlKind.Commit, null),
            RollbackStatement rb => new TransactionControl(
                TransactionControlKind.Rollback,
                rb.Savepoint?.Value),
            SavepointStatement sv => new TransactionControl(
                TransactionControlKind.Savepoint,
                sv.Name.Value),
            ReleaseSavepointStatement rl => new TransactionControl(
                TransactionControlKind.Release,
                rl.Name.Value),
            _ => null,
        };
    }
}
