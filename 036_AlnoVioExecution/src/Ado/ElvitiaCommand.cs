using System.Data;
using System.Data.Common;
using AlnoVio.Transactions;
using AlnoVio.Values;
using AlnoVio.Wal;

namespace AlnoVio.Execution.Ado;

/// <summary>An ADO.NET command over <see cref="ElvitiaConnection"/>.</summary>
public sealed class ElvitiaCommand : DbCommand
{
    /// <summary>
    /// Volatile because Cancel may run on another thread while the statement executes. The field
    /// holds an interrupt only between the start and end of Bounded, and is null otherwise.
    /// </summary>
    private volatile StatementInterrupt? _running;

    public override string CommandText { get; [param: System.Diagnostics.CodeAnalysis.AllowNull] set; } = string.Empty;
    public override int CommandTimeout { get; set; }
    public override CommandType CommandType { get; set; } = CommandType.Text;
    public override bool DesignTimeVisible { get; set; }
    public override UpdateRowSource UpdatedRowSource { get; set; }

    /// <summary>The connection the command runs over.</summary>
    public new ElvitiaConnection? Connection { get; set; }

    protected override DbConnection? DbConnection
    {
        get => Connection;
        set => Connection = (ElvitiaConnection?)value;
    }

    public new ElvitiaParameterCollection Parameters { get; } = new();
    protected override DbParameterCollection DbParameterCollection => Parameters;
    protected override DbTransaction? DbTransaction
    {
        get => Connection?.Transaction;
        set { if (Connection is not null) Connection.Transaction = value; }
    }

    /// <summary>
    /// With nothing running, _running is null and Cancel does nothing.
    /// </summary>
    public override void Cancel() => _running?.Cancel();

    /// <summary>Executes a statement and returns the number of rows affected.</summary>
    public override int ExecuteNonQuery() => (int)Run().RowsAffected;

    /// <summary>Executes a statement and returns the first field of the first row.</summary>
    public override object? ExecuteScalar()
    {
        var connection = Connection ?? throw new InvalidOperationException("the command has no connection");
        if (string.IsNullOrWhiteSpace(CommandText))
            throw new InvalidOperationException("the command has no text");

        // A remote connection runs the statement through its transport and reads the
        // first field.
        if (connection.IsRemote)
        {
            var remoteResult = RunRemote();
            // A result with no rows or no columns yields null, not DBNull.Value.
            return remoteResult.Rows.Count == 0 || remoteResult.Columns.Count == 0 ? null : BoxScalar(remoteResult[0, 0]);
        }

        var database = connection.Store;
        var parameters = Parameters.ToEngineParameters();
        var declared = Parameters.ToDeclaredTypes();

        // These statements run through the database directly, with no transaction and no command
        // timeout.
        if (database.HandlesItself(CommandText))
        {
            var handled = database.Engine.RunAs(connection.Principal, () => database.Execute(CommandText));
            return handled.Rows.Count == 0 || handled.Columns.Count == 0 ? null : BoxScalar(handled[0, 0]);
        }

        // A command bound to no connection transaction reads in a read-only transaction
        // of its own. The statement's own bounds apply while it runs, so an ADO.NET
        // caller's CommandTimeout aborts it with Timeout.
        var ambient = connection.LocalTransaction;
        ElvitiaValue? value;
        if (ambient is not null)
        {
            // The scalar joins the connection transaction, so the command timeout and Cancel
            // interrupt that transaction's statement.
            value = Bounded(ambient.Inner, () => database.Engine.ExecuteScalar(CommandText, ambient.Inner, parameters, declared, connection.Principal));
        }
        else
        {
            // This read-only transaction is disposed on leaving the block and is never committed.
            using var scoped = database.BeginTransaction(readOnly: true);
            value = Bounded(scoped, () => database.Engine.ExecuteScalar(CommandText, scoped, parameters, declared, connection.Principal));
        }

        // Null means the engine produced no value. BoxScalar maps any type code it does not list
        // to DBNull.Value.
        return value is null ? null : BoxScalar(value.Value);
    }

    /// <summary>
    /// Maps an engine value to the CLR value an ADO.NET caller expects.
    /// </summary>
    private static object? BoxScalar(ElvitiaValue value) => value.TypeCode switch
    {
        ElvitiaTypeCode.Boolean => value.AsBoolean,
        ElvitiaTypeCode.Int64 => value.AsInt64,
        ElvitiaTypeCode.Double => value.AsDouble,
        ElvitiaTypeCode.Decimal => value.AsDecimal,
        ElvitiaTypeCode.Utf8 => value.AsString,
        ElvitiaTypeCode.Guid => value.AsGuid,
        ElvitiaTypeCode.DateTimeOffset => value.AsDateTimeOffset,
        ElvitiaTypeCode.Binary => value.AsBinary.ToArray(),
        // Dates and times are DateTimeOffset values, handled above; the version with separate
        // Date and Time codes returned them here as their own values.
        // ElvitiaTypeCode.Date or ElvitiaTypeCode.Time => value,
        _ => DBNull.Value,
    };

    /// <summary>Executes a statement and returns a forward reader over its rows.</summary>
    public new ElvitiaDataReader ExecuteReader() => new(Run());

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => ExecuteReader();

    protected override DbParameter CreateDbParameter() => new ElvitiaParameter();

    public override void Prepare()
    {
    }

    /// <summary>
    /// The checks run in this order: connection and text, remote, transaction control, self-handled
    /// statements, connection transaction, then a scoped transaction.
    /// </summary>
    private QueryResult Run()
    {
        var connection = Connection ?? throw new InvalidOperationException("the command has no connection");
        if (string.IsNullOrWhiteSpace(CommandText))
            throw new InvalidOperationException("the command has no text");

        // A remote connection has no database of its own; the statement travels.
        if (connection.IsRemote)
            return RunRemote();

        var database = connection.Store;
        var engine = database.Engine;

        // SQLite semantics (QE §22.3): a command with no journal opened for it runs the
        // statement in its own transaction, committed — or rolled back on failure — on
        // its behalf. Bound to an open connection transaction, the statement runs on
        // that transaction instead.
        var parameters = Parameters.ToEngineParameters();
        var declared = Parameters.ToDeclaredTypes();

        // Transaction control against the open connection transaction *is* that
        // transaction's lifecycle, not a nested one.
        if (TransactionControl.Of(CommandText) is { } control)
        {
            // Without a local connection transaction, a transaction-control statement falls
            // through to the checks below.
            var controlled = connection.LocalTransaction;
            if (controlled is not null)
            {
                ElvitiaTransactionControl.Apply(controlled.Inner, control);
                // Applying control to the open transaction returns an empty result that reports 0
                // rows.
                return new QueryResult(Array.Empty<string>(), Array.Empty<Row>(), 0L, null);
            }
        }

        // Statements the database handles itself run outside any transaction body and
        // take no parameters: a named object is not a host value.
        if (database.HandlesItself(CommandText))
        {
            // The check happens before anything runs, so a refused statement has no effect.
            if (Parameters.Count > 0)
                throw new NotSupportedException(
                    "a schema or transaction statement takes no parameters: it names objects, and an object's name is part of the statement rather than a value supplied to it");

            return database.Engine.RunAs(connection.Principal, () => database.Execute(CommandText));
        }

        var ambient = connection.LocalTransaction;
        if (ambient is not null)
        {
            var bound = Bounded(ambient.Inner, () =>
                engine.Execute(CommandText, ambient.Inner, parameters, declared, connection.Principal));

            // A sequence the statement advanced is published right after it runs, not
            // when some later, unrelated execution happens to flush.
            database.FlushDirtySequences();
            return bound;
        }

        // No connection transaction: this command runs in its own scoped transaction,
        // committed on its behalf or rolled back by the disposal when the statement
        // raises (§16.2). The statement's own bounds apply while it runs.
        using var scoped = database.BeginTransaction(readOnly: false);
        var result = Bounded(scoped, () =>
            engine.Execute(CommandText, scoped, parameters, declared, connection.Principal));
        // Commit is reached only when the statement returns. If it throws, the using disposal runs
        // without a commit.
        scoped.Commit();
        // The flush comes after the commit, so sequences are published only for committed work.
        database.FlushDirtySequences();
        return result;
    }

    /// <summary>Runs a statement under this command's timeout, and lets
    /// <see cref="Cancel"/> interrupt it while it runs.</summary>
    private T Bounded<T>(AlnoVio.Transactions.ElvitiaTransaction transaction, Func<T> statement)
    {
        // A negative timeout throws before any interrupt scope begins. CommandTimeout 30 bounds
        // the statement at 30 seconds.
        ArgumentOutOfRangeException.ThrowIfNegative(CommandTimeout);
        var interrupt = transaction.Interrupt;
        var scope = interrupt.Begin(TimeSpan.FromSeconds(CommandTimeout));
        // This is set only after Begin, so Cancel cannot reach an interrupt whose scope has not
        // started.
        _running = interrupt;
        try
        {
            return statement();
        }
        finally
        {
            // This is cleared before End, so a Cancel arriving after the statement finished finds
            // nothing to interrupt.
            _running = null;
            interrupt.End(ref scope);
        }
    }

    private QueryResult RunRemote()
    {
        // Callers reach this only after confirming Connection is non-null.
        var transport = Connection!.Transport
                        ?? throw new InvalidOperationException("remote connection has no transport");

        // A transaction begun over a remote connection opens its path lazily (qo §25.9.5);
        // the first statement that needs one begins it.
        if (Connection.Transaction is RemoteAlnoVioTransaction && !transport.HasRemoteTransaction)
            transport.BeginRemoteTransaction();

        Dictionary<string, object?>? named = null;
        if (Parameters.Count > 0)
        {
            // Names match case-insensitively. Two parameters differing only in case collapse to
            // one, and the later one wins.
            named = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < Parameters.Count; index++)
            {
                var parameter = (ElvitiaParameter)Parameters[index];
                // DBNull.Value is sent as null.
                named[parameter.ParameterName] = parameter.Value is DBNull ? null : parameter.Value;
            }
        }

        return transport.ExecuteRemote(CommandText, named);
    }
}
