namespace AlnoVio.Execution.Ado;

public interface ISessionTransport : IAsyncDisposable
{
    bool IsLocal { get; }

    /// <summary>The embedded database, once a transport is local; null for a remote session.</summary>
    ElvitiaDatabase? LocalDatabase { get; }

    /// <summary>The server's engine version, as it announces itself.</summary>
    string ServerVersion { get; }

    /// <param name="parameters">
    /// Named values for the statement's <c>@name</c> placeholders; null when the
    /// statement has none.
    /// </param>
    QueryResult ExecuteRemote(
        string sql,
        IReadOnlyDictionary<string, object?>? parameters = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// These calls act on the server session. HasRemoteTransaction reports whether one is open
    /// between a Begin and its Commit or Rollback.
    /// </summary>
    void BeginRemoteTransaction(CancellationToken cancellationToken = default);
    void CommitRemoteTransaction(CancellationToken cancellationToken = default);
    void RollbackRemoteTransaction(CancellationToken cancellationToken = default);
    bool HasRemoteTransaction { get; }
}

/// <summary>
/// Opens transports for the connection-string schemes it names.
/// </summary>
public interface ISessionTransportFactory
{
    /// <summary>
    /// These are the connection-string schemes this factory answers for, and the one chosen follows
    /// the builder.
    /// </summary>
    IReadOnlyList<string> Schemes { get; }

    /// <summary>
    /// The caller owns the returned transport and disposes it to release the session.
    /// </summary>
    ValueTask<ISessionTransport> CreateAsync(
        ElvitiaConnectionStringBuilder builder,
        CancellationToken cancellationToken = default);
}
