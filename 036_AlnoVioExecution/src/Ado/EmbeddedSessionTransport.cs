namespace AlnoVio.Execution.Ado;

/// <summary>
/// A transport that holds the <see cref="ElvitiaDatabase"/> in-process — the
/// embedded mode (no server).
/// </summary>
/// <remarks>
/// <para>
/// Two construction shapes:
/// </para>
/// <list type="bullet">
///   <item>
///   <term>Shared (<c>database</c> + <c>release</c>)</term>
///   <description>
///   The database is shared with other connections; on dispose the transport
///   calls the release callback instead of disposing the database itself.
///   </description>
///   </item>
///   <item>
///   <term>Sole owner (<c>database</c> + <c>ownsDatabase</c>)</term>
///   <description>
///   When <c>ownsDatabase</c> is <c>true</c>, the transport disposes the
///   database on dispose.
///   </description>
///   </item>
/// </list>
/// <para>
/// A second <see cref="DisposeAsync"/> call is a no-op.
/// </para>
/// </remarks>
public sealed class EmbeddedSessionTransport : ISessionTransport
{
  /// <summary>
  /// This is ignored when `_release` is set; the shared constructor never assigns it.
  /// </summary>
  private readonly bool _ownsDatabase;
  private readonly Func<ValueTask>? _release;
  /// <summary>
  /// Nulled by `DisposeAsync`. Null doubles as the disposed flag, so `LocalDatabase` throws
  /// afterwards.
  /// </summary>
  private ElvitiaDatabase? _database;

  /// <summary>
  /// Create a transport that <i>shares</i> its <see cref="LocalDatabase"/>
  /// with sibling connections and delegates release to a callback (see the
  /// remarks above).
  /// </summary>
  internal EmbeddedSessionTransport(
    ElvitiaDatabase database,
    Func<ValueTask> release)
  {
    ArgumentNullException.ThrowIfNull(database);
    ArgumentNullException.ThrowIfNull(release);

    _database = database;
    _release = release;
  }

  /// <summary>
  /// Create a transport over <i>database</i>; when <i>ownsDatabase</i> is
  /// <c>true</c>, the transport disposes the database itself.
  /// </summary>
  public EmbeddedSessionTransport(
    ElvitiaDatabase database,
    bool ownsDatabase)
  {
    ArgumentNullException.ThrowIfNull(database);

    _database = database;
    _ownsDatabase = ownsDatabase;
  }

  /// <summary>Always <i>true</i> — embedded mode is the in-process transport.</summary>
  public bool IsLocal => true;

  /// <summary>The wrapped database (non-null until this transport is disposed).</summary>
  public ElvitiaDatabase LocalDatabase
    => _database ?? throw new ObjectDisposedException(nameof(EmbeddedSessionTransport));

  /// <summary>
  /// This process's own version: <see cref="ElvitiaVersion.Current"/>, else the
  /// assembly version, else <c>0.0.0.0</c>.
  /// </summary>
  public string ServerVersion => !string.IsNullOrEmpty(ElvitiaVersion.Current)
    ? ElvitiaVersion.Current
    : typeof(EmbeddedSessionTransport).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

  /// <summary>
  /// Always <i>false</i> — embedded mode has no remote transaction.
  /// </summary>
  public bool HasRemoteTransaction => false;

  /// <summary>
  /// None of the remote members work in embedded mode. Callers check `IsLocal` and go through
  /// `LocalDatabase` instead.
  /// </summary>
  public QueryResult ExecuteRemote(
    string sql,
    IReadOnlyDictionary<string, object?>? parameters = null,
    CancellationToken cancellationToken = default)
    => throw new NotSupportedException("embedded transport uses LocalDatabase, not ExecuteRemote");

  public void BeginRemoteTransaction(CancellationToken cancellationToken = default)
    => throw new NotSupportedException("embedded transport uses LocalDatabase transactions");

  public void CommitRemoteTransaction(CancellationToken cancellationToken = default)
    => throw new NotSupportedException("embedded transport uses LocalDatabase transactions");

  public void RollbackRemoteTransaction(CancellationToken cancellationToken = default)
    => throw new NotSupportedException("embedded transport uses LocalDatabase transactions");

  /// <summary>
  /// Release the transport: the release callback (shared mode) or the transport
  /// itself (sole owner) disposes the database; a second call is a no-op.
  /// </summary>
  public async ValueTask DisposeAsync()
  {
    // This makes a second dispose a no-op, so a release callback never runs twice.
    if (_database is null)
      return;

    // The callback takes precedence. With no callback and `ownsDatabase` false, the database is
    // left open for its owner.
    if (_release is not null)
      await _release().ConfigureAwait(false);
    else if (_ownsDatabase)
      await _database.DisposeAsync().ConfigureAwait(false);

    // This is cleared only after the release or dispose completes. If either throws, the field
    // stays set and a later call tries again.
    _database = null;
  }
}
