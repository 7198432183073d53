namespace AlnoVio.Execution;

public sealed partial class ElvitiaDatabase
{
    /// <summary>Whether <see cref="Execute(string)"/> routes <paramref name="sql"/> itself (transaction
    /// control, session SET, an IF batch, schema and permission statements, EXEC, MERGE) rather than
    /// handing it to the engine as a plain statement.</summary>
    public bool HandlesItself(string sql)
    {
        ArgumentNullException.ThrowIfNull(sql);
        return TransactionControl.Of(sql) is not null
            || IsSessionSetStatement(sql)
            || IsConditionalBatch(sql)
            || IsSchemaStatement(sql)
            || IsExecuteStatement(sql)
            || sql.AsSpan().TrimStart().StartsWith("MERGE", StringComparison.OrdinalIgnoreCase);
    }
}
