using System.Data;
using System.Data.Common;
using AlnoVio.Transactions;

namespace AlnoVio.Execution.Ado;

/// <summary>
/// Runs several statements in order on one connection. They share the batch's or the connection's
/// open transaction, or get one of their own that commits once all statements have run. Results
/// are detached so they outlive the engine's reusable execution result. Remote connections refuse
/// batches for now; run statements one at a time through those.
/// </summary>
public sealed class ElvitiaBatch : DbBatch
{
    /// <summary>The statements to run, in order.</summary>
    public ElvitiaBatchCommandCollection BatchCommands { get; } = new ElvitiaBatchCommandCollection();

    /// <inheritdoc />
    protected override DbBatchCommandCollection DbBatchCommands => this.BatchCommands;

    /// <inheritdoc />
    public override int Timeout { get; set; }

    /// <summary>The connection the batch runs on (required), as the concrete ElvitiaConnection.</summary>
    public ElvitiaConnection? Connection { get; set; }

    /// <inheritdoc />
    protected override DbConnection? DbConnection { get => this.Connection; set => this.Connection = (ElvitiaConnection?)value; }

    /// <summary>An explicit transaction the batch joins (overrides the connection's active transaction).</summary>
    public DbTransaction? Transaction { get; set; }

    /// <inheritdoc />
    protected override DbTransaction? DbTransaction { get => this.Transaction ?? this.Connection?.Transaction; set => this.Transaction = value; }

    /// <inheritdoc />
    public override void Cancel()
    {
    }

    /// <inheritdoc />
    public override void Prepare()
    {
    }

    /// <inheritdoc />
    public override int ExecuteNonQuery() => (int)this.Run().Sum(result => result.RowsAffected);

    /// <inheritdoc />
    public override object? ExecuteScalar()
    {
        // Every statement runs before the results are scanned. The value comes from the first
        // result with at least one row and one column; later results are ignored, but their
        // statements have already executed.
        foreach (var result in this.Run())
            if (result.Rows.Count > 0 && result.Columns.Count > 0)
            {
                var reader = new ElvitiaDataReader(result);
                return reader.Read() ? reader.GetValue(0) : null;
            }

        // This is plain null, not DBNull, when no statement produced a row.
        return null;
    }

    /// <summary>Runs the batch and returns a reader over each result set in order.</summary>
    public ElvitiaDataReader ExecuteReader() => new ElvitiaDataReader(this.Run());

    /// <inheritdoc />
    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => this.ExecuteReader();

    /// <inheritdoc />
    protected override DbBatchCommand CreateDbBatchCommand() => new ElvitiaBatchCommand();

    /// <inheritdoc />
    public override Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Runs synchronously. The token is checked only before execution starts.
        return Task.FromResult(this.ExecuteNonQuery());
    }

    /// <inheritdoc />
    public override Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(this.ExecuteScalar());
    }

    /// <inheritdoc />
    public override Task PrepareAsync(CancellationToken cancellationToken = default)
    {
        return cancellationToken.IsCancellationRequested ? Task.FromCanceled(cancellationToken) : Task.CompletedTask;
    }

    /// <inheritdoc />
    protected override Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<DbDataReader>(this.ExecuteReader());
    }

    private IReadOnlyList<QueryResult> Run()
    {
        if (this.Connection == null)
        {
            throw new InvalidOperationException("the batch has no connection");
        }

        // An empty batch returns here before the remote check and without beginning a transaction.
        if (this.BatchCommands.Count == 0)
        {
            return Array.Empty<QueryResult>();
        }

        if (this.Connection.IsRemote)
        {
            throw new NotSupportedException("DbBatch is not supported over a remote AlnoVio connection yet; run statements one at a time");
        }

        var database = this.Connection.Store;
        // An explicit Transaction wins. If it is not a AlnoVioTransaction, the connection's
        // local transaction applies instead.
        var running = this.Transaction as AlnoVioTransaction ?? this.Connection.LocalTransaction;
        if (running != null)
        {
            // A joined transaction is neither committed nor rolled back here; its owner decides.
            return this.Execute(database, running.Inner);
        }

        // If any statement throws, Commit is skipped and the transaction is only disposed.
        using var transaction = database.BeginTransaction();
        var results = this.Execute(database, transaction);
        transaction.Commit();
        return results;
    }

    private List<QueryResult> Execute(ElvitiaDatabase database, ElvitiaTransaction transaction)
    {
        var engine = database.Engine;
        var results = new List<QueryResult>(this.BatchCommands.Count);
        foreach (var command in this.BatchCommands)
        {
            // Checked per command, so statements before an empty one have already executed in the
            // transaction.
            if (string.IsNullOrWhiteSpace(command.CommandText))
            {
                throw new InvalidOperationException("a batch command has no text");
            }

            // The engine's parameter set is shared across statements. It is cleared so one
            // statement's bindings never leak into the next.
            engine.Parameters.Clear();
            if (command is ElvitiaBatchCommand elvitia)
            {
                foreach (var (name, value) in elvitia.Parameters.ToEngineParameters())
                {
                    engine.Parameters[name] = value;
                }
            }

            // Detached before the next Execute can reuse the engine's pooled result, which all
            // entries in the list would otherwise share.
            var result = engine.Execute(command.CommandText, transaction, null, null, this.Connection!.Principal).DetachIfPooled();
            results.Add(result);
            // Set only after a successful execution. A throwing statement keeps its previous
            // Affected value.
            if (command is ElvitiaBatchCommand mine)
            {
                mine.Affected = result.RowsAffected;
            }
        }

        return results;
    }
}
