using System.Data;
using System.Data.Common;
using AlnoVio.Transactions;
using AlnoVio.Wal;

namespace AlnoVio.Execution.Ado;

/// <summary>An ADO.NET connection to an embedded database or, through a session transport,
/// to a remote one.</summary>
public sealed class ElvitiaConnection : DbConnection
{
    // Nullable rather than null-forgiving: a connection constructed with no transport cannot run a
    // statement, and Store throws a message naming the actual problem rather than a NullReferenceException.
    private ElvitiaDatabase? _database;
    /// <summary>
    /// When true and no transport is held, Close disposes the database itself.
    /// </summary>
    private bool _owned;
    private ISessionTransport? _transport;
    private ConnectionState _state;
    // The caller-owned database this connection was constructed over, kept across Close.
    private readonly ElvitiaDatabase? _given;

    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override string ConnectionString { get; set; } = string.Empty;

    /// <summary>Creates a connection over an open embedded database, which the caller owns.</summary>
    public ElvitiaConnection(ElvitiaDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        _database = database;
        _given = database;
        // The transport is created here, so OpenAsync keeps it and never reads the connection
        // string to find a database.
        _transport = new EmbeddedSessionTransport(database, false);
    }

    /// <summary>Creates a connection whose connection string is set before it opens.</summary>
    public ElvitiaConnection()
    {
    }

    /// <summary>
    /// Nothing is resolved until OpenAsync. Both the database and the transport stay null until
    /// then.
    /// </summary>
    public ElvitiaConnection(string connectionString) => ConnectionString = connectionString;

    /// <summary>The local database every statement this connection runs executes against — an
    /// embedded connection's own instance, or one the connection opened onto a
    /// <c>Data Source</c>. Throws for a remote connection, which has no local database: its
    /// statements travel through <see cref="Transport"/> instead.</summary>
    public ElvitiaDatabase Store => _database ?? throw new InvalidOperationException(
        _transport is { IsLocal: false }
            ? "this connection is remote and has no local database; use the transport"
            : "this connection has no database: open it, or construct it over one");

    /// <summary>Whether the statements this connection runs cross a process boundary (QO §25.9).
    /// A remote connection's <see cref="Transport"/> is its session on the remote database's host.</summary>
    public bool IsRemote => _transport is { IsLocal: false };

    /// <summary>The transport this connection's session is carried on.</summary>
    public ISessionTransport? Transport => _transport;

    /// <summary>The transaction statements on this connection join (see <see cref="BeginDbTransaction(IsolationLevel)"/>).</summary>
    public DbTransaction? Transaction { get; internal set; }


    /// <summary>The principal every statement this connection runs is checked against (QE §17.2),
    /// overriding the credential set binding when non-null.</summary>
    public string? Principal { get; set; }

    /// <summary>
    /// A blank or whitespace-only value counts as absent: "  " becomes null.
    /// </summary>
    private static string? Said(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>The create options a connection string asks an embedded database to be created
    /// with: options carrying its <c>Memory Limit=</c> when it names one; <c>default</c> for an
    /// ordinary connection.</summary>
    private static ElvitiaDatabaseOptions Configured(string connectionString)
    {
        var builder = new ElvitiaConnectionStringBuilder { ConnectionString = connectionString };
        // Only the memory limit comes from the string. Every other option is a fixed value here.
        return builder.MemoryLimit is { } memoryLimit
            ? new ElvitiaDatabaseOptions(
                8192,
                16L * 1024 * 1024,
                1024,
                DurabilityLevel.Batch,
                "dbo",
                null,
                null,
                true,
                true,
                true,
                true,
                null,
                null,
                null,
                false,
                memoryLimit,
                "./udf",
                "ext",
                true,
                null,
                null,
                null,
                null,
                null,
                null,
                null)
            : default;
    }

    /// <summary>
    /// A local database is named by its id in "D" form, for example 8-4-4-4-12 hex digits.
    /// Otherwise the Server value is used, and failing that an empty string.
    /// </summary>
    public override string DataSource =>
        _database?.Geometry.DatabaseId.ToString("D")
        ?? Said(new ElvitiaConnectionStringBuilder { ConnectionString = ConnectionString }.Server)
        ?? string.Empty;

    /// <summary>The version the transport reports, or this assembly's own.</summary>
    public override string ServerVersion =>
        _transport?.ServerVersion
        ?? (typeof(ElvitiaConnection).Assembly.GetName().Version?.ToString() ?? "0.0.0.0");

    public override ConnectionState State => _state;

    /// <summary>
    /// This is empty when the connection holds no local database.
    /// </summary>
    public override string Database => _database?.Options.DefaultSchema ?? string.Empty;

    public override void Open() => OpenAsync(CancellationToken.None).GetAwaiter().GetResult();

    public override async Task OpenAsync(CancellationToken cancellationToken)
    {
        // A connection constructed over a database already holds a transport, so it skips both
        // branches.
        if (_database is null && _transport is null)
            await OpenTransportAsync(cancellationToken).ConfigureAwait(false);
        else if (_transport is null && _database is not null)
            _transport = new EmbeddedSessionTransport(_database, false);

        // Defaults apply on every open but only fill values still unset.
        ApplyConnectionStringDefaults();
        // The state becomes Open only after the transport is in place. A failure while opening
        // leaves the state as it was.
        _state = ConnectionState.Open;
    }

    /// <summary>Opens the connection its string names (QO §25.9): a <c>Data Source</c> is an
    /// embedded database shared with every other connection, created when it is absent; a
    /// <c>Server</c> of the form <c>scheme://host</c> is a session transport whose scheme
    /// decides it. A transport must be registered for the scheme.</summary>
    private async Task OpenTransportAsync(CancellationToken cancellationToken)
    {
        var builder = new ElvitiaConnectionStringBuilder { ConnectionString = ConnectionString };
        var server = Said(builder.Server);
        var dataSource = Said(builder.DataSource);

        // The two grammars are exact (an endpoint is scheme://host, not a path), so a string
        // naming both cannot be read as either's intent tolerantly: refusing the ambiguity
        // is the load-bearing strictness here.
        if (server is not null && dataSource is not null)
            throw new InvalidOperationException(
                "a connection string cannot name both Server and Data Source; use Server for a remote endpoint or Data Source for an embedded database");

        if (server is not null)
        {
            // Parsing first means a malformed Server and an unregistered scheme produce different
            // messages.
            if (!SessionTransportRegistry.TryParseScheme(server, out var scheme))
                throw new InvalidOperationException(
                    $"Server '{server}' must look like scheme://host (for example grpc://127.0.0.1:8080)");

            var factory = SessionTransportRegistry.Resolve(server);
            if (factory is null)
                throw new InvalidOperationException(
                    $"no session transport is registered for '{scheme}://'. Reference the remote client package that provides it (AlnoVio.Client.Remote for http://, https://, grpc:// and grpcs://), or use Data Source= for an embedded database");

            var transport = await factory!.CreateAsync(builder, cancellationToken).ConfigureAwait(false);
            _transport = transport;
            // A remote transport may still expose a local database. IsRemote depends only on the
            // transport's IsLocal.
            _database = _transport.LocalDatabase;
            _owned = false;
            return;
        }

        // An embedded database is shared between connections: the shared entry creates it
        // on first acquisition with the options the string requests, counts the open, and
        // hands back a session this connection owns the disposal of.
        if (dataSource is not null)
        {
            // The options are computed from the string on every open.
            var embedded = await SharedEmbeddedDatabases.AcquireAsync(dataSource, Configured(ConnectionString), cancellationToken)
                .ConfigureAwait(false);
            _transport = embedded;
            _database = embedded.LocalDatabase;

            // The count record owns the pin; the connection owns only the session.
            _owned = false;
            return;
        }

        throw new InvalidOperationException(
            "this connection has no database and its connection string names no Data Source (or Server for a remote transport)");
    }

    private void ApplyConnectionStringDefaults()
    {
        // Credentials and timeouts in the connection string configure what the connection
        // was not given explicitly; an explicit value is never overridden.
        if (Principal is null)
        {
            var builder = new ElvitiaConnectionStringBuilder { ConnectionString = ConnectionString };
            Principal = Said(builder.Principal);
        }

        // Zero counts as unset, so an explicit 0 is replaced. With DefaultCommandTimeout 0 and
        // Command Timeout=15 in the string, the result is 15.
        if (DefaultCommandTimeout == 0)
        {
            var builder = new ElvitiaConnectionStringBuilder { ConnectionString = ConnectionString };
            if (builder.CommandTimeout is { } timeout)
                DefaultCommandTimeout = timeout;
        }
    }

    public override void Close()
    {
        // The transaction is disposed before the transport, so its rollback still has a session to
        // run on.
        Transaction?.Dispose();
        Transaction = null;

        // Close can be called repeatedly. A second call finds no transport and nothing owned, and
        // only sets the state.
        if (_transport is not null)
        {
            // Blocks on the asynchronous disposal because Close is synchronous.
            _transport.DisposeAsync().AsTask().GetAwaiter().GetResult();
            _transport = null;
            _database = _given;
            _owned = false;
        }
        else if (_owned && _database is not null)
        {
            _database.DisposeAsync().AsTask().GetAwaiter().GetResult();
            _database = null;
            _owned = false;
        }

        _state = ConnectionState.Closed;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Close();
        base.Dispose(disposing);
    }

    public override void ChangeDatabase(string databaseName) =>
        throw new NotSupportedException("a AlnoVio connection is bound to one database");

    /// <summary>
    /// The timeout is copied when the command is created. Changing DefaultCommandTimeout later
    /// leaves existing commands unchanged.
    /// </summary>
    public new ElvitiaCommand CreateCommand() => new() { Connection = this, CommandTimeout = DefaultCommandTimeout };

    /// <summary>The command timeout from the connection string, applied to new commands.</summary>
    public int DefaultCommandTimeout { get; set; }

    protected override DbCommand CreateDbCommand() => CreateCommand();

    public new ElvitiaBatch CreateBatch() => new() { Connection = this };

    protected override DbBatch CreateDbBatch() => CreateBatch();

    public override bool CanCreateBatch => true;

    /// <summary>
    /// Begins a transaction on this connection: every command that does not supply another one
    /// joins it, so a statement batch commits or rolls back as a whole.
    /// </summary>
    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
    {
        // AlnoVio's one isolation level is snapshot; any other explicit request is refused
        // rather than silently reinterpreted.
        if (isolationLevel is not (IsolationLevel.Unspecified or IsolationLevel.Snapshot))
            throw new NotSupportedException($"AlnoVio provides snapshot isolation; {isolationLevel} was requested");

        // A remote database takes transactions over its transport (RQC §25.9.5): the
        // wrapper begins its remote path and BEGINs the remote transaction, and every
        // later command on the connection joins it by way of the transport.
        var transport = _transport;
        if (transport is { IsLocal: false })
        {
            // The remote transaction begins here, before any command runs. RunRemote then sees
            // HasRemoteTransaction and does not begin another.
            transport.BeginRemoteTransaction();

            var remote = new RemoteAlnoVioTransaction(this, transport);
            Transaction = remote;
            return remote;
        }

        // Store throws if the connection has no local database, before any transaction object is
        // made.
        var transaction = new AlnoVioTransaction(this, Store.BeginTransaction(readOnly: false));
        Transaction = transaction;
        return transaction;
    }

    /// <summary>The live local snapshot transaction, when the connection has one
    /// (QE §22.3) — remote transactions are invisible here, on purpose, so an
    /// embedded-only view cannot silently read straight through one.</summary>
    internal AlnoVioTransaction? LocalTransaction => Transaction as AlnoVioTransaction;

    /// <summary>Begins a read-only transaction on this connection.</summary>
    public AlnoVioTransaction BeginReadOnlyTransaction()
    {
        // The read-only transaction also becomes the connection transaction, so later commands on
        // the connection join it.
        var transaction = new AlnoVioTransaction(this, Store.BeginTransaction(readOnly: true));
        Transaction = transaction;
        return transaction;
    }
}
