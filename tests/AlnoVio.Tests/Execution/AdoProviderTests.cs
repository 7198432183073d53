using System.Data.Common;
using AlnoVio.Execution;
using AlnoVio.Execution.Ado;

namespace AlnoVio.Tests.Execution;

public sealed class AdoProviderTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "alnovio-ado-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    private ElvitiaConnection Open(string principal)
    {
        var connection = new ElvitiaConnection($"Data Source={_dir};Principal={principal}");
        connection.Open();
        return connection;
    }

    private static int Run(ElvitiaConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }
        return command.ExecuteNonQuery();
    }

    private static long Count(ElvitiaConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM dbo.t";
        return Convert.ToInt64(command.ExecuteScalar());
    }

    [Fact]
    public void Binary_parameter_is_stored_as_bytes()
    {
        using var connection = Open("dbo");
        Run(connection, "CREATE TABLE dbo.b (id bigint NOT NULL PRIMARY KEY, blob varbinary(100))");
        Run(connection, "INSERT INTO dbo.b (id, blob) VALUES (@id, @blob)", ("@id", 1L), ("@blob", new byte[] { 0, 1, 254 }));
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT blob FROM dbo.b";
        Assert.Equal(new byte[] { 0, 1, 254 }, command.ExecuteScalar());
    }

    [Fact]
    public void Parameterized_rows_read_back_roll_back_and_survive_reopen()
    {
        using (var connection = Open("dbo"))
        {
            Run(connection, "CREATE TABLE dbo.t (id bigint NOT NULL PRIMARY KEY, name nvarchar(40))");
            Run(connection, "INSERT INTO dbo.t (id, name) VALUES (@id, @name)", ("@id", 1L), ("@name", "a"));
            Run(connection, "INSERT INTO dbo.t (id, name) VALUES (@id, @name)", ("@id", 2L), ("@name", "b"));

            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT id, name FROM dbo.t ORDER BY id";
                using var reader = command.ExecuteReader();
                Assert.True(reader.Read());
                Assert.Equal(1L, reader.GetInt64(0));
                Assert.Equal("a", reader.GetString(1));
                Assert.True(reader.Read());
                Assert.Equal("b", reader.GetString(1));
                Assert.False(reader.Read());
            }
            Assert.Equal(2, Count(connection));

            using (var transaction = connection.BeginTransaction())
            {
                Run(connection, "INSERT INTO dbo.t (id, name) VALUES (@id, @name)", ("@id", 3L), ("@name", "c"));
                transaction.Rollback();
            }
            Assert.Equal(2, Count(connection));
        }

        using (var reopened = Open("dbo"))
            Assert.Equal(2, Count(reopened));
    }

    [Fact]
    public void Grant_and_deny_decide_what_another_principal_may_do()
    {
        using var owner = Open("dbo");
        Run(owner, "CREATE TABLE dbo.t (id bigint NOT NULL PRIMARY KEY, name nvarchar(40))");
        Run(owner, "INSERT INTO dbo.t VALUES (1,'a')");

        using var bob = Open("bob");
        Assert.Throws<ElvitiaQueryException>(() => Count(bob));

        Run(owner, "GRANT SELECT, INSERT ON dbo.t TO bob");
        Run(owner, "DENY INSERT ON dbo.t TO bob");
        Assert.Equal(1, Count(bob));
        Assert.Throws<ElvitiaQueryException>(() => Run(bob, "INSERT INTO dbo.t VALUES (2,'b')"));
        // A batch the database routes itself runs its statements as the caller too.
        Assert.Throws<ElvitiaQueryException>(() => Run(bob, "IF 1 = 1 INSERT INTO dbo.t VALUES (2,'b')"));
        Assert.Throws<UnauthorizedAccessException>(() => Run(bob, "GRANT INSERT ON dbo.t TO bob"));
        Assert.Equal(1, Count(owner));
    }

    [Fact]
    public void Dropping_a_sequence_needs_alter_on_it()
    {
        using var owner = Open("dbo");
        Run(owner, "CREATE SEQUENCE dbo.s START WITH 1 INCREMENT BY 1");

        using var bob = Open("bob");
        var refused = Assert.Throws<InvalidOperationException>(() => Run(bob, "DROP SEQUENCE dbo.s"));
        Assert.Contains("ALTER is required", refused.Message);
        // The refused drop left the sequence in place for its owner to drop.
        Run(owner, "DROP SEQUENCE dbo.s");
    }

    [Fact]
    public void A_server_connection_without_a_transport_fails_with_the_providers_error()
    {
        using var connection = new ElvitiaConnection("Server=grpc://127.0.0.1:1;Principal=dbo");
        var refused = Assert.Throws<InvalidOperationException>(connection.Open);
        Assert.Contains("no session transport is registered", refused.Message);
    }

    [Fact]
    public void A_schema_statement_refuses_parameters()
    {
        using var connection = Open("dbo");
        Assert.Throws<NotSupportedException>(() =>
            Run(connection, "CREATE TABLE dbo.t (id bigint NOT NULL PRIMARY KEY)", ("@x", 1L)));
    }

    [Fact]
    public async Task Connection_over_a_database_opens_again_after_close()
    {
        await using var db = await ElvitiaDatabase.OpenOrCreateAsync(_dir);
        using var connection = new ElvitiaConnection(db);
        connection.Open();
        connection.Close();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1";
        Assert.Equal(1L, Convert.ToInt64(command.ExecuteScalar()));
    }
}
