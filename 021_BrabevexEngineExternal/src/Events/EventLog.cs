using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Brabevex.Engine.External.Events;

/// <summary>An append-only record of kernel events, backed by a SQLite database. It is the foundation the
/// substrate introspects from rather than re-running propositions, and it runs on edge cases unchanged:
/// SQLite needs no service and no accounts. It records; it decides nothing, and it never mutates a row.</summary>
public sealed class EventLog : IDisposable
{
  private readonly SqliteConnection _conn;

  /// <summary>Open (creating if absent) the log at <paramref name="path"/>.</summary>
  public EventLog(string path)
  {
    ArgumentException.ThrowIfNullOrEmpty(path);
    _conn = new SqliteConnection($"Data Source={path}");
    _conn.Open();
    EnsureSchema();
  }

  private void EnsureSchema()
  {
    using SqliteCommand cmd = _conn.CreateCommand();
    cmd.CommandText =
      "CREATE TABLE IF NOT EXISTS events ("
        + "  id INTEGER PRIMARY KEY AUTOINCREMENT,"
        + "  ts TEXT NOT NULL,"
        + "  kind TEXT NOT NULL,"
        + "  payload TEXT NOT NULL);"
        + "CREATE INDEX IF NOT EXISTS events_kind_ts "
        + "  ON events (kind, ts);";
    cmd.ExecuteNonQuery();
  }

  /// <summary>Append one event, returning its assigned id. The timestamp is set here unless supplied
  /// (tests pass an explicit one). <paramref name="payloadJson"/> is the event's data, serialised.</summary>
  public long Append(string kind, string payloadJson, DateTimeOffset? at = null)
  {
    ArgumentException.ThrowIfNullOrEmpty(kind);
    ArgumentNullException.ThrowIfNull(payloadJson);
    using SqliteCommand cmd = _conn.CreateCommand();
    cmd.CommandText =
      "INSERT INTO events (ts, kind, payload) VALUES ($ts, $kind, $payload); "
        + "SELECT last_insert_rowid();";
    // The round-trip "O" format keeps the offset and sub-second ticks, so DateTimeOffset.Parse in
    // Recent restores the same instant.
    cmd.Parameters.AddWithValue("$ts", (at ?? DateTimeOffset.UtcNow).ToString("O"));
    cmd.Parameters.AddWithValue("$kind", kind);
    cmd.Parameters.AddWithValue("$payload", payloadJson);
    // The INSERT and the SELECT run as one command on this connection, so last_insert_rowid is the
    // row just inserted. The id keeps rising because of AUTOINCREMENT.
    return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
  }

  /// <summary>The most recent events, up to <paramref name="limit"/>, newest first, optionally filtered to one kind.</summary>
  public IReadOnlyList<EventRecord> Recent(int limit = 50, string? kind = null)
  {
    // A negative limit makes this constructor throw before any query runs. In SQLite, LIMIT with a
    // negative value would otherwise mean no limit.
    var results = new List<EventRecord>(limit);
    using SqliteCommand cmd = _conn.CreateCommand();
    if (kind is null)
    {
      cmd.CommandText =
        "SELECT id, ts, kind, payload FROM events ORDER BY id DESC LIMIT $limit;";
      cmd.Parameters.AddWithValue("$limit", limit);
    }
    else
    {
      cmd.CommandText =
        "SELECT id, ts, kind, payload FROM events WHERE kind = $kind "
          + "ORDER BY id DESC LIMIT $limit;";
      cmd.Parameters.AddWithValue("$limit", limit);
      cmd.Parameters.AddWithValue("$kind", kind);
    }
    using SqliteDataReader r = cmd.ExecuteReader();
    while (r.Read())
    {
      results.Add(new EventRecord(
        r.GetInt64(0),
        DateTimeOffset.Parse(r.GetString(1), CultureInfo.InvariantCulture),
        r.GetString(2),
        r.GetString(3)));
    }
    return results;
  }

  /// <summary>Total number of events recorded per kind.</summary>
  public IReadOnlyDictionary<string, long> CountByKind()
  {
    var results = new Dictionary<string, long>(StringComparer.Ordinal);
    using SqliteCommand cmd = _conn.CreateCommand();
    cmd.CommandText = "SELECT kind, COUNT(*) FROM events GROUP BY kind;";
    using SqliteDataReader r = cmd.ExecuteReader();
    while (r.Read()) results[r.GetString(0)] = r.GetInt64(1);
    return results;
  }

  /// <summary>Release the database connection.</summary>
  public void Dispose() => _conn.Dispose();
}
