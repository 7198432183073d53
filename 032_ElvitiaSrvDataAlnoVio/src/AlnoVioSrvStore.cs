/*
 * Provides the store's single database handle, which InitializeAsync opens and DisposeAsync
 * releases. Initialization creates the directory, opens the database, ensures the schema and then
 * seeds the built-in roles, in that order. The sub-stores are given this owning instance when it
 * is constructed. Until InitializeAsync completes, Db throws, and it throws again after disposal.
 */
using AlnoVio.Execution;
using Elvitia.Srv.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Elvitia.Srv.Data.AlnoVio;

/// <summary>
/// The embedded <c>alnoVio</c> control-plane database implementation of
/// <see cref="ISrvStore"/>. Call <see cref="InitializeAsync"/> before use.
/// </summary>
public sealed class AlnoVioSrvStore : ISrvStore, IAsyncDisposable
{
    private readonly AlnoVioStoreOptions _options;
    private readonly ILogger<AlnoVioSrvStore> _logger;
    /// <summary>
    /// Null before InitializeAsync and after DisposeAsync; reach it through Db rather than
    /// directly.
    /// </summary>
    private ElvitiaDatabase? _db;

    /// <summary>Creates the store; call <see cref="InitializeAsync"/> before use.</summary>
    public AlnoVioSrvStore(AlnoVioStoreOptions options, ILogger<AlnoVioSrvStore>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        _logger = logger ?? NullLogger<AlnoVioSrvStore>.Instance;

        // The sub-stores are created eagerly, before any database is open.
        Sites = new AlnoVioSiteStore(this);
        Nodes = new AlnoVioNodeStore(this);
        Access = new AlnoVioAccessStore(this);
        Certificates = new AlnoVioCertificateStore(this);
        Domains = new AlnoVioDomainStore(this);
        Bundles = new AlnoVioBundleStore(this);
        Analytics = new AlnoVioAnalyticsStore(this);
        Audit = new AlnoVioAuditStore(this);
        Logs = new AlnoVioLogStore(this);
        Cluster = new AlnoVioClusterStore(this);
    }

    /// <inheritdoc />
    public ISiteStore Sites { get; }

    /// <inheritdoc />
    public INodeStore Nodes { get; }

    /// <inheritdoc />
    public IAccessStore Access { get; }

    /// <inheritdoc />
    public ICertificateStore Certificates { get; }

    /// <inheritdoc />
    public IDomainStore Domains { get; }

    /// <inheritdoc />
    public IBundleStore Bundles { get; }

    /// <inheritdoc />
    public IAnalyticsStore Analytics { get; }

    /// <inheritdoc />
    public IAuditStore Audit { get; }

    /// <inheritdoc />
    public ILogStore Logs { get; }

    /// <inheritdoc />
    public IClusterStore Cluster { get; }

    internal ISecretProtector Protector => _options.Protector;

    internal TimeProvider Clock => _options.Clock;

    /// <summary>
    /// Throws InvalidOperationException while _db is null, so any use before initialization or
    /// after disposal fails loudly.
    /// </summary>
    internal ElvitiaDatabase Db => _db ?? throw new InvalidOperationException("Call InitializeAsync before using the store.");

    /// <summary>
    /// Opens (creating if needed) the control-plane database under
    /// <see cref="AlnoVioStoreOptions.DirectoryPath"/>, ensures the schema
    /// exists, and seeds the built-in roles.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Makes sure the directory exists before the database is opened inside it.
        Directory.CreateDirectory(_options.DirectoryPath);
        // The WAL segment size works out to 16 × 1024 × 1024 = 16,777,216 bytes (16 MiB), with
        // 1024 buffer frames.
        _db = await ElvitiaDatabase.OpenOrCreateAsync(
                _options.DirectoryPath,
                new ElvitiaDatabaseOptions(
                    WalSegmentSize: 16L * 1024 * 1024,
                    BufferFrames: 1024),
                cancellationToken)
            .ConfigureAwait(false);

        // The schema must exist before seeding, because SeedBuiltInRoles queries and writes the
        // roles table.
        AlnoVioSchema.Ensure(_db);
        SeedBuiltInRoles();
        _logger.LogInformation("AlnoVio control-plane store ready at {Path} (provider alnovio).",
            _options.DirectoryPath);
    }

    /// <summary>
    /// Upserts each built-in role by id. The existence check and the later write each run in their
    /// own transaction through AlnoVioSql, not in one shared transaction.
    /// </summary>
    private void SeedBuiltInRoles()
    {
        foreach (var role in Elvitia.Srv.Abstractions.Admin.Role.BuiltIn)
        {
            var existing = AlnoVioSql.Query(Db, "SELECT id FROM roles WHERE id = @id",
                AlnoVioSql.P(("@id", AlnoVioSql.Str(role.Id))));
            // The update matches only rows with is_builtin = 1, so a non-built-in row with the
            // same id is left unchanged and no insert is attempted.
            if (existing.Rows.Count > 0)
            {
                AlnoVioSql.Exec(Db,
                    "UPDATE roles SET name = @name, description = @description, permissions = @permissions\n" +
                    "WHERE id = @id AND is_builtin = 1",
                    AlnoVioSql.P(
                        ("@id", AlnoVioSql.Str(role.Id)),
                        ("@name", AlnoVioSql.Str(role.Name)),
                        ("@description", AlnoVioSql.Str(role.Description ?? "")),
                        ("@permissions", AlnoVioSql.Int((long)role.Permissions))));
            }
            else
            {
                // A null Description is stored as an empty string, and Permissions is stored as
                // its Int64 value.
                AlnoVioSql.Exec(Db,
                    "INSERT INTO roles (id, name, description, permissions, is_builtin)\n" +
                    "VALUES (@id, @name, @description, @permissions, 1)",
                    AlnoVioSql.P(
                        ("@id", AlnoVioSql.Str(role.Id)),
                        ("@name", AlnoVioSql.Str(role.Name)),
                        ("@description", AlnoVioSql.Str(role.Description ?? "")),
                        ("@permissions", AlnoVioSql.Int((long)role.Permissions))));
            }
        }
    }

    /// <summary>Disposes the underlying database instance.</summary>
    public async ValueTask DisposeAsync()
    {
        // A second call finds _db null and does nothing.
        if (_db is not null)
        {
            await _db.DisposeAsync().ConfigureAwait(false);
            _db = null;
        }
    }
}
