using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Elvitia.Srv.Data.Sqlite;

/// <summary>
/// Small adapters between the store's timestamps/blobs and SQLite's native
/// types. Timestamps are stored as TEXT in UTC, in the round-trip "O" format.
/// </summary>
internal static class SqliteHelpers
{
    public const string TimestampFormat = "O";

    /// <summary>Creates a command with the given SQL text.</summary>
    public static SqliteCommand Command(this SqliteConnection connection, string sql)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        return command;
    }

    /// <summary>Adds a null-tolerant parameter.</summary>
    public static SqliteCommand With(this SqliteCommand command, string name, object? value)
    {
        // Null becomes DBNull.Value, so the column is written as SQL NULL.
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    /// <summary>
    /// Converting to UTC first means every stored value carries offset +00:00, whatever offset the
    /// caller passed.
    /// </summary>
    public static SqliteCommand With(this SqliteCommand command, string name, DateTimeOffset? value) =>
        command.With(name,
            value?.ToUniversalTime().ToString(TimestampFormat, CultureInfo.InvariantCulture));

    public static SqliteCommand With(this SqliteCommand command, string name, bool value) =>
        command.With(name, value ? 1 : 0);

    public static string Text(this SqliteDataReader reader, int ordinal) => reader.GetString(ordinal);

    public static string? NullableText(this SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    /// <summary>
    /// Any nonzero value reads as true, not just the 1 written by With.
    /// </summary>
    public static bool Flag(this SqliteDataReader reader, int ordinal) => reader.GetInt64(ordinal) != 0;

    /// <summary>
    /// RoundtripKind keeps the stored offset instead of shifting to local time.
    /// </summary>
    public static DateTimeOffset Timestamp(this SqliteDataReader reader, int ordinal) =>
        DateTimeOffset.Parse(reader.GetString(ordinal), CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind);

    public static DateTimeOffset? NullableTimestamp(this SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.Timestamp(ordinal);

    /// <summary>BLOB columns are read as <c>byte[]</c>.</summary>
    public static byte[] Blob(this SqliteDataReader reader, int ordinal) =>
        (byte[])reader.GetValue(ordinal);

    public static byte[]? NullableBlob(this SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.Blob(ordinal);

    /// <summary>
    /// Executes a command and disposes it, whatever the outcome.
    /// </summary>
    public static async Task<int> ExecuteAsync(this SqliteCommand command,
        CancellationToken cancellationToken)
    {
        await using (command.ConfigureAwait(false))
        {
            return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Executes a scalar command and disposes it; a NULL result (including
    /// "no rows") comes back as <c>null</c>.
    /// </summary>
    public static async Task<object?> ScalarAsync(this SqliteCommand command,
        CancellationToken cancellationToken)
    {
        await using (command.ConfigureAwait(false))
        {
            var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            // Maps SQL NULL to null, so callers only check for null.
            return value is DBNull ? null : value;
        }
    }

    /// <summary>
    /// Takes the next numeric suffix from the named sequence, inside the
    /// caller's transaction, using an <c>UPDATE … RETURNING</c>.
    /// </summary>
    public static async Task<int> NextAliasAsync(SqliteConnection connection,
        SqliteTransaction transaction, string kind, CancellationToken cancellationToken)
    {
        // RETURNING next - 1 yields the value held before the increment, so if next is 5 the row
        // becomes 6 and the caller gets 5. Each caller gets a distinct number within its
        // transaction.
        await using var command = connection.Command(
            "UPDATE alias_sequence SET next = next + 1 WHERE kind = @kind RETURNING next - 1;");
        // Microsoft.Data.Sqlite rejects a command that runs without the connection's active
        // transaction.
        command.Transaction = transaction;
        command.With("@kind", kind);

        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // No row matches an unknown kind, so the scalar comes back null rather than a number.
        if (value is null or DBNull)
            throw new InvalidOperationException($"Alias sequence '{kind}' is missing.");
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }
}
