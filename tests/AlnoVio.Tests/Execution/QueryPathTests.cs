using AlnoVio.Execution;
using AlnoVio.Values;

namespace AlnoVio.Tests.Execution;

/// <summary>
/// The query paths of 036 through an <see cref="ElvitiaDatabase"/> opened on a folder: the
/// single-row INSERT's unique check, the index seek, aggregation, subqueries and built-ins.
/// </summary>
public sealed class QueryPathTests : IAsyncLifetime
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "alnovio-exec-" + Guid.NewGuid().ToString("N"));
    private ElvitiaDatabase _db = null!;

    public async Task InitializeAsync()
    {
        _db = await ElvitiaDatabase.OpenOrCreateAsync(_folder);
        _db.Execute("CREATE TABLE dbo.t (id INT NOT NULL PRIMARY KEY, name NVARCHAR(20))");
        _db.Execute("INSERT INTO dbo.t (id, name) VALUES (1, 'a')");
        _db.Execute("INSERT INTO dbo.t (id, name) VALUES (2, 'b')");
        _db.Execute("INSERT INTO dbo.t (id, name) VALUES (3, 'a')");
    }

    public async Task DisposeAsync()
    {
        await _db.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }

    private List<string> Cells(string sql) =>
        [.. _db.Query(sql).Rows.Select(row => string.Join("|", row.Values.Select(value => value.TypeCode == ElvitiaTypeCode.Utf8 ? value.AsString : value.ToString())))];

    [Fact]
    public void DuplicatePrimaryKeyInsertFailsAndLeavesTheRowsAlone()
    {
        var error = Assert.Throws<ElvitiaQueryException>(() => _db.Execute("INSERT INTO dbo.t (id, name) VALUES (2, 'x')"));
        Assert.Contains("unique", error.Message);
        Assert.Equal(["b"], Cells("SELECT name FROM dbo.t WHERE id = 2"));
    }

    [Fact]
    public void EqualityOnTheKeySeeksTheIndex()
    {
        Assert.Contains(Cells("EXPLAIN SELECT name FROM dbo.t WHERE id = 2"), line => line.Contains("Index seek"));
        Assert.Equal(["b"], Cells("SELECT name FROM dbo.t WHERE id = 2"));
        Assert.Empty(Cells("SELECT name FROM dbo.t WHERE id = 9"));
        // The same statement shape again, with another value: the reused plan seeks the new key.
        Assert.Equal(["a"], Cells("SELECT name FROM dbo.t WHERE id = 3"));
        Assert.Equal(["b", "a"], Cells("SELECT name FROM dbo.t WHERE id > 1 ORDER BY id"));
    }

    [Fact]
    public void GroupByAggregatesAndRunningTotals()
    {
        Assert.Equal(["a|2|4|2", "b|1|2|2"],
            Cells("SELECT name, COUNT(*), SUM(id), AVG(id) FROM dbo.t GROUP BY name ORDER BY name"));
        Assert.Equal(["3|1|3"], Cells("SELECT COUNT(*), MIN(id), MAX(id) FROM dbo.t"));
        // A lone COUNT(*) grouped on an integer column reads the stored Int64 tag directly.
        Assert.Equal(["1|1", "2|1", "3|1"], Cells("SELECT id, COUNT(*) FROM dbo.t GROUP BY id").Order());
        Assert.Equal(["0|null"], Cells("SELECT COUNT(*), SUM(id) FROM dbo.t WHERE id > 10"));
        Assert.Equal(["1|1", "2|3", "3|6"], Cells("SELECT id, SUM(id) OVER (ORDER BY id) FROM dbo.t ORDER BY id"));
    }

    [Fact]
    public void SubqueriesArePlanned()
    {
        Assert.Equal(["3|a"], Cells("SELECT id, name FROM dbo.t WHERE id IN (SELECT MAX(id) FROM dbo.t)"));
        Assert.Equal(["1", "2"],
            Cells("SELECT o.id FROM dbo.t o WHERE o.id = (SELECT MIN(i.id) FROM dbo.t i WHERE i.name = o.name) ORDER BY o.id"));
    }

    [Fact]
    public void BuiltInFunctionsReturnTheirValues()
    {
        Assert.Equal(["B|1|z"], Cells("SELECT UPPER(name), LEN(name), COALESCE(NULL, 'z') FROM dbo.t WHERE id = 2"));
    }
}
