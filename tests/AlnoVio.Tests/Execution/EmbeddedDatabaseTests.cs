using AlnoVio.Execution;
using AlnoVio.Storage;

namespace AlnoVio.Tests.Execution;

public sealed class EmbeddedDatabaseTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "alnovio-exec-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    private static string[] Names(ElvitiaDatabase db) =>
        db.Query("SELECT name FROM dbo.t ORDER BY id").Rows.Select(row => row[0].AsString).ToArray();

    [Fact]
    public async Task Sql_runs_and_rows_survive_reopen_while_the_folder_is_locked()
    {
        await using (var db = await ElvitiaDatabase.OpenOrCreateAsync(_dir))
        {
            db.Execute("CREATE TABLE dbo.t (id bigint NOT NULL PRIMARY KEY, name nvarchar(40))");
            // The rows go in out of key order. Names sorts by id, so the result is a, b.
            db.Execute("INSERT INTO dbo.t VALUES (2,'b'),(1,'a')");
            Assert.Equal(["a", "b"], Names(db));

            // AsTask is needed because OpenOrCreateAsync returns a ValueTask. A second open of a
            // folder that is still open must fail as Locked.
            var second = await Assert.ThrowsAsync<StorageDeviceException>(() => ElvitiaDatabase.OpenOrCreateAsync(_dir).AsTask());
            Assert.Equal(StorageFaultKind.Locked, second.Kind);
        }

        // Disposing the first database releases the lock.
        await using (var db = await ElvitiaDatabase.OpenOrCreateAsync(_dir))
            Assert.Equal(["a", "b"], Names(db));
    }

    [Fact]
    public async Task A_vectorized_comparison_with_a_null_operand_keeps_the_row_out()
    {
        await using var db = await ElvitiaDatabase.OpenOrCreateAsync(_dir);
        db.Execute("CREATE TABLE dbo.t (id bigint NOT NULL PRIMARY KEY, name nvarchar(40))");
        db.Execute("INSERT INTO dbo.t VALUES (1,'a'),(2,'b'),(3,NULL),(4,'c')");

        // Row 1 fails name <> 'a' and row 4 fails id < 4. Row 3 compares NULL, which is unknown,
        // so it must also drop out, leaving only 2.
        var ids = db.Query("SELECT id FROM dbo.t WHERE name <> 'a' AND id < 4 ORDER BY id").Rows.Select(row => row[0].AsInt64);
        Assert.Equal([2L], ids);
    }

    [Fact]
    public async Task A_load_larger_than_the_buffer_pool_is_written_back_between_checkpoints()
    {
        await using var db = await ElvitiaDatabase.OpenOrCreateAsync(_dir, new ElvitiaDatabaseOptions(BufferFrames: 64));
        db.Execute("CREATE TABLE dbo.t (id bigint NOT NULL PRIMARY KEY, name nvarchar(2000))");
        var pad = new string('x', 1500);
        // 800 rows, each carrying 1500 characters, are far more than 64 frames can hold, so pages
        // must be written out before any checkpoint.
        for (var i = 0; i < 400; i++)
            db.Execute($"INSERT INTO dbo.t VALUES ({2 * i},'{pad}'),({2 * i + 1},'{pad}')");

        Assert.Equal(800L, db.Query("SELECT COUNT(*) FROM dbo.t").Rows[0][0].AsInt64);
    }
}
