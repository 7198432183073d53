using System.Collections.Concurrent;
using AlnoVio.Execution;
using AlnoVio.Execution.Ado;

namespace AlnoVio.Server;

/// <summary>
/// Server-side handles for transaction-scoped work.
/// </summary>
/// <remarks>
/// A session owns one <see cref="ElvitiaConnection"/>, and every statement a session has gets gated
/// through its own lock rather than trusting callers to serialise for it.
///
/// The map itself is concurrent because sessions are created and swept at unrelated times.
/// </remarks>
internal sealed class SessionHub : IAsyncDisposable
{
    private readonly ElvitiaDatabase _database;
    private readonly ServerOptions _options;
    private readonly Timer _reaper;
    /// <summary>
    /// Ids are 32 lowercase hex characters (Guid "n" format), compared ordinally.
    /// </summary>
    private readonly ConcurrentDictionary<string, ServerSession> _sessions
        = new(StringComparer.Ordinal);
    private int _disposed;

    public SessionHub(ElvitiaDatabase database, ServerOptions options)
    {
        _database = database;
        _options = options;
        // Reaps every 30 seconds, starting 30 seconds in. With the default five-minute idle, an
        // untouched session can keep its connection open for up to about five and a half minutes.
        _reaper = new Timer(
            static state => ((SessionHub)state!).Reap(), this,
            dueTime: TimeSpan.FromSeconds(30), period: TimeSpan.FromSeconds(30));
    }

    /// <summary>Number of sessions currently open.</summary>
    public int Count => _sessions.Count;

    /// <summary>Opens a session for <paramref name="principal"/>, refusing once the configured ceiling is reached.</summary>
    public ServerSession Create(string principal, bool beginTransaction)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(principal);
        // At or above the ceiling the call is refused, and a MaxSessions of 0 refuses every
        // session.
        if (_sessions.Count >= _options.MaxSessions)
        {
            throw new InvalidOperationException(
                $"this server already holds {_options.MaxSessions} sessions; close one before opening another");
        }
        var id = Guid.NewGuid().ToString("n");
        // The timeout is rounded up to whole seconds: 1.5 s becomes 2, and zero stays 0, meaning
        // no limit.
        var connection = new ElvitiaConnection(_database)
        {
            Principal = principal,
            DefaultCommandTimeout = (int)Math.Ceiling(_options.StatementTimeout.TotalSeconds),
        };
        connection.Open();
        AlnoVioTransaction? transaction = null;
        if (beginTransaction)
        {
            transaction = (AlnoVioTransaction)connection.BeginTransaction();
        }
        var session = new ServerSession(id, principal, connection, transaction, _options.SessionIdle);
        if (!_sessions.TryAdd(id, session))
        {
            session.Dispose();                                  // id space collision: a silently
                                                                // overwritten session would be disposed
                                                                // under its old handle's feet
            throw new InvalidOperationException("could not register the session");
        }
        return session;
    }

    /// <summary>The session for <paramref name="id"/>, or <see langword="null"/> when it is unknown to
    /// <paramref name="principal"/> or has expired.</summary>
    /// <remarks>
    /// An id that exists but belongs to someone else is indistinguishable from one that does not,
    /// and from one that has expired. An expired session is closed here; a live one has its lease
    /// renewed.
    /// </remarks>
    public ServerSession? TryGet(string id, string principal)
    {
        // Principals must match exactly and case-sensitively; a mismatch reads as not found.
        if (!_sessions.TryGetValue(id, out var session)
            || !string.Equals(session.Principal, principal, StringComparison.Ordinal))
        {
            return null;
        }
        // Expiry is checked before Touch, so a lookup cannot revive a session that has already
        // lapsed.
        if (session.IsExpired)
        {
            // Only the caller that wins TryRemove disposes, so a race with the reaper or a close
            // cannot dispose twice.
            if (_sessions.TryRemove(id, out var removed))
            {
                removed.Dispose();
            }
            return null;
        }
        session.Touch();
        return session;
    }

    /// <summary>Closes <paramref name="id"/> when it exists <i>and</i> belongs to
    /// <paramref name="principal"/>.</summary>
    /// <remarks>
    /// Returning <see langword="false"/> means "not found", without distinguishing a foreign id from
    /// an unknown one.
    /// </remarks>
    public bool TryClose(string id, string principal)
    {
        if (!_sessions.TryGetValue(id, out var session)
            || !string.Equals(session.Principal, principal, StringComparison.Ordinal))
        {
            return false;
        }
        // Another close may have removed it since the lookup; then this one reports false.
        if (_sessions.TryRemove(id, out var removed))
        {
            removed.Dispose();
            return true;
        }
        return false;
    }

    public void CloseAll()
    {
        // The keys are snapshotted so removal does not disturb the loop.
        var ids = _sessions.Keys.ToArray();
        foreach (var id in ids)
        {
            // Lost the race to another close: nothing to dispose, the winner did it.
            if (_sessions.TryRemove(id, out var session))
            {
                session.Dispose();
            }
        }
    }

    private void Reap()
    {
        // A reap straggling into disposal must not keep mutating a map nobody will ever look at.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        // Enumerating the concurrent map while removing from it is allowed; sessions added
        // mid-sweep may be missed until the next tick.
        foreach (var (id, session) in _sessions)
        {
            if (!session.IsExpired)
            {
                continue;
            }
            if (_sessions.TryRemove(id, out var removed))
            {
                removed.Dispose();
            }
        }
    }

    public ValueTask DisposeAsync()
    {
        // The flag is set before the timer is disposed, so a reap already running stops at its
        // check.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return ValueTask.CompletedTask;
        }
        _reaper.Dispose();
        CloseAll();
        return ValueTask.CompletedTask;
    }
}

/// <summary>One open connection and its transaction, behind the endpoint that owns it.</summary>
/// <remarks>
/// A multi-request unit of work is carried by a transaction that stays open between requests.
/// </remarks>
internal sealed class ServerSession : IDisposable
{
    private readonly object _gate = new();
    private readonly TimeSpan _idle;
    /// <summary>
    /// Kept as ticks behind Volatile so IsExpired can be read without taking the gate.
    /// </summary>
    private long _lastUsedUtcTicks;
    private bool _disposed;
    private readonly SemaphoreSlim _turn = new(1, 1);

    public ServerSession(
        string id, string principal, ElvitiaConnection connection, AlnoVioTransaction? transaction, TimeSpan idle)
    {
        Id = id;
        Principal = principal;
        Connection = connection;
        Transaction = transaction;
        _idle = idle;
        Touch();
    }

    public string Id { get; }
    public string Principal { get; }
    public ElvitiaConnection Connection { get; }

    /// <summary>Null when no transaction is open, including once it has been committed or rolled back.</summary>
    public AlnoVioTransaction? Transaction { get; private set; }

    /// <summary>
    /// Expiry is strictly greater than the idle span: with five minutes, a session last used
    /// exactly five minutes ago is still live.
    /// </summary>
    public bool IsExpired
        => DateTimeOffset.UtcNow.UtcTicks - Volatile.Read(ref _lastUsedUtcTicks) > _idle.Ticks;

    public void Touch() => Volatile.Write(ref _lastUsedUtcTicks, DateTimeOffset.UtcNow.UtcTicks);

    /// <summary>Runs <paramref name="work"/> with the session exclusively, or throws if it ended.</summary>
    public T WithLock<T>(Func<T> work)
    {
        // Dispose takes this same gate, so a session reaped mid-statement closes only after the
        // work returns. The lease is renewed when the work starts, not when it ends.
        using (EnterTurn())
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            Touch();
            return work();
        }
    }

    /// <summary>Async form of <see cref="WithLock{T}"/>.</summary>
    /// <remarks>
    /// Same contract: one statement through the session at a time, and a disposed session is an
    /// exception rather than a silent no-op.
    /// </remarks>
    public async Task<T> WithLockAsync<T>(Func<Task<T>> work)
    {
        await _turn.WaitAsync().ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            Touch();
            return await work().ConfigureAwait(false);
        }
        finally
        {
            _turn.Release();
        }
    }

    /// <summary>Opens a transaction on a session that was created without one.</summary>
    public void Begin()
    {
        using (EnterTurn())
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Only one transaction is open per session at a time.
            if (Transaction is not null)
            {
                throw new InvalidOperationException("this session already has an open transaction");
            }
            Transaction = (AlnoVioTransaction)Connection.BeginTransaction();
            Touch();
        }
    }

    /// <summary>Commits and ends the session's transaction.</summary>
    public void Commit()
    {
        using (EnterTurn())
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (Transaction is null)
            {
                throw new InvalidOperationException("this session has no open transaction");
            }
            // If Commit throws, Transaction stays set and the lease is not renewed.
            Transaction.Commit();
            Transaction.Dispose();
            Transaction = null;
            Touch();
        }
    }

    /// <summary>Rolls back and ends the session's transaction.</summary>
    public void Rollback()
    {
        using (EnterTurn())
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (Transaction is null)
            {
                throw new InvalidOperationException("this session has no open transaction");
            }
            // If Rollback throws, Transaction stays set and the lease is not renewed.
            Transaction.Rollback();
            Transaction.Dispose();
            Transaction = null;
            Touch();
        }
    }

    public void Dispose()
    {
        using (EnterTurn())
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            // Set before releasing the gate, so a second Dispose returns at once and later
            // WithLock calls throw ObjectDisposedException.
            _disposed = true;
            try
            {
                Transaction?.Dispose();
            }
            catch
            {
                // A failure to release the transaction must not mask the session ending, which is
                // the outcome that matters.
            }
            Transaction = null;
            // The connection is disposed after the transaction, whether or not the transaction's
            // release failed.
            Connection.Dispose();
        }
    }

    private IDisposable EnterTurn()
    {
        _turn.Wait();
        return new Turn(_turn);
    }

    private sealed class Turn : IDisposable
    {
        private readonly SemaphoreSlim _semaphore;

        public Turn(SemaphoreSlim semaphore) => _semaphore = semaphore;

        public void Dispose() => _semaphore.Release();
    }
}
