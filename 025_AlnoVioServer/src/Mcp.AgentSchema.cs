using AlnoVio.Execution;

namespace AlnoVio.Server;

public static partial class Mcp
{
    /// <summary>
    /// Creates <see cref="MemoryTable"/>, the table <c>remember</c> writes and <c>recall</c> reads,
    /// when it does not exist yet.
    /// </summary>
    public static void EnsureAgentSchema(ElvitiaDatabase database)
    {
        if (database.Catalog.Objects.Any(o => string.Equals(o.QualifiedName, MemoryTable, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        database.Execute("CREATE SCHEMA IF NOT EXISTS agent");
        database.Execute(
            $"CREATE TABLE {MemoryTable} (id uniqueidentifier NOT NULL PRIMARY KEY, agent nvarchar(200) NOT NULL, " +
            "topic nvarchar(400) NOT NULL, body nvarchar(max) NOT NULL, recordedAt datetimeoffset NOT NULL)");
    }
}
