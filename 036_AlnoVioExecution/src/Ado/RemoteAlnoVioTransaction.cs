using System.Data;
using System.Data.Common;

namespace AlnoVio.Execution.Ado;

/// <summary>An ADO.NET transaction over a remote database's explicit transaction
/// (QO §25.9.5): its commands are BEGIN, the data statements, then COMMIT or ROLLBACK.</summary>
public sealed class RemoteAlnoVioTransaction : DbTransaction
{
    private readonly ElvitiaConnection _connection;
    private readonly ISessionTransport _transport;
    private bool _finished;

    internal RemoteAlnoVioTransaction(ElvitiaConnection connection, ISessionTransport transport)
    {
        _connection = connection;
        _transport = transport;
    }

    public override IsolationLevel IsolationLevel => IsolationLevel.Snapshot;
    protected override DbConnection DbConnection => _connection;

    public override void Commit()
    {
        // Finish follows the transport call. If the commit throws, the transaction stays
        // unfinished and Dispose attempts a rollback.
        _transport.CommitRemoteTransaction();
        Finish();
    }

    public override void Rollback()
    {
        _transport.RollbackRemoteTransaction();
        Finish();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_finished)
        {
            // A failed rollback during disposal is swallowed, so Dispose does not throw, and
            // Finish still runs.
            try
            {
                _transport.RollbackRemoteTransaction();
            }
            catch
            {
                // The server forgets a transaction when its session strand ends
                // (QE §16.2.10).
            }

            Finish();
        }

        base.Dispose(disposing);
    }

    private void Finish()
    {
        _finished = true;
        // The connection is cleared only if this transaction is still its current one.
        if (ReferenceEquals(_connection.Transaction, this))
            _connection.Transaction = null;
    }
}
