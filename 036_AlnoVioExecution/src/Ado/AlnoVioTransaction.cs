/*
 * Wraps a core transaction as an ADO.NET transaction, passing commit, rollback and savepoint calls
 * through to it. Finish marks it done and detaches it from its connection, so later commands there
 * run without it. Savepoint calls throw once it has finished. Disposing it while unfinished rolls
 * it back, then disposes the inner transaction.
 */
using System.Data;
using System.Data.Common;
using AlnoVio.Transactions;

namespace AlnoVio.Execution.Ado;

/// <summary>An ADO.NET transaction over the core's <see cref="ElvitiaTransaction"/>.</summary>
public sealed class AlnoVioTransaction : DbTransaction
{
    private readonly ElvitiaConnection _connection;
    /// <summary>
    /// Set only by Finish; read by the savepoint methods and by Dispose.
    /// </summary>
    private bool _finished;

    internal AlnoVioTransaction(ElvitiaConnection connection, ElvitiaTransaction inner)
    {
        _connection = connection;
        Inner = inner;
    }

    public ElvitiaTransaction Inner { get; }
    /// <summary>
    /// Always reports Snapshot, whatever level the caller asked for.
    /// </summary>
    public override IsolationLevel IsolationLevel => IsolationLevel.Snapshot;
    protected override DbConnection DbConnection => _connection;
    public override bool SupportsSavepoints => true;

    public override void Commit()
    {
        Inner.Commit();
        Finish();
    }

    public override void Rollback()
    {
        Inner.Rollback();
        Finish();
    }

    public override void Save(string savepointName)
    {
        ArgumentException.ThrowIfNullOrEmpty(savepointName);
        ThrowIfFinished();
        Inner.Savepoint(savepointName);
    }

    public override void Rollback(string savepointName)
    {
        ArgumentException.ThrowIfNullOrEmpty(savepointName);
        ThrowIfFinished();
        Inner.RollbackTo(savepointName);
    }

    public override void Release(string savepointName)
    {
        ArgumentException.ThrowIfNullOrEmpty(savepointName);
        ThrowIfFinished();
        Inner.ReleaseSavepoint(savepointName);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Uncommitted work must not outlive its transaction (QE §6.1).
            if (!_finished)
            {
                // The rollback runs before Finish, so if it throws, _finished stays false.
                Inner.Rollback();
                Finish();
            }

            Inner.Dispose();
        }

        base.Dispose(disposing);
    }

    private void ThrowIfFinished()
    {
        if (_finished) throw new InvalidOperationException("this transaction has already finished");
    }

    private void Finish()
    {
        _finished = true;
        // The reference check leaves alone any other transaction the connection has since made
        // current.
        if (ReferenceEquals(_connection.Transaction, this)) _connection.Transaction = null;
    }
}
