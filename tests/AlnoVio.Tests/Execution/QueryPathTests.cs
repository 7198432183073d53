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
        // Above a key seek, the column only the correlated subquery reads is still loaded.
        Assert.Equal(["1|2"], Cells("SELECT o.id, (SELECT COUNT(*) FROM dbo.t i WHERE i.name = o.name) FROM dbo.t o WHERE o.id = 1"));
    }

    [Fact]
    public void RoutinesReadTheCallersVariables()
    {
        // A value read from a variable is bound at the variable's type, so a BIT compares to 1.
        _db.Execute("CREATE PROCEDURE dbo.pick @on BIT AS BEGIN DECLARE @r INT = CASE WHEN @on = 1 THEN 5 ELSE 6 END; SELECT @r END");
        Assert.Equal("5", _db.Execute("EXEC dbo.pick 1").Rows[0][0].ToString());

        // A nested EXEC passes the loop counter's current value.
        _db.Execute("CREATE PROCEDURE dbo.twice @v INT AS BEGIN SELECT @v * 2 END");
        _db.Execute("CREATE PROCEDURE dbo.count_to @n INT AS BEGIN DECLARE @i INT = 0; " +
                    "WHILE @i < @n BEGIN SET @i = @i + 1 END; EXEC dbo.twice @i END");
        Assert.Equal("6", _db.Execute("EXEC dbo.count_to 3").Rows[0][0].ToString());

        // A call that swaps the caller's parameters passes the caller's values.
        _db.Execute("CREATE FUNCTION dbo.pair(@a INT, @b INT) RETURNS INT AS BEGIN RETURN @a * 10 + @b END");
        _db.Execute("CREATE FUNCTION dbo.swapped(@a INT, @b INT) RETURNS INT AS BEGIN RETURN dbo.pair(@b, @a) END");
        Assert.Equal(["13"], Cells("SELECT dbo.swapped(3, 1)"));
    }

    [Fact]
    public void InsertSelectFillsTheIdentityAndDefaultColumnsItLeavesOut()
    {
        _db.Execute("CREATE TABLE dbo.n (id INT IDENTITY(1,1) NOT NULL PRIMARY KEY, name NVARCHAR(20), note NVARCHAR(10) DEFAULT 'x')");
        _db.Execute("INSERT INTO dbo.n (name) VALUES ('first')");
        _db.Execute("INSERT INTO dbo.n (name) SELECT name FROM dbo.t WHERE id < 3");
        Assert.Equal(["1|first|x", "2|a|x", "3|b|x"], Cells("SELECT id, name, note FROM dbo.n ORDER BY id"));
    }

    [Fact]
    public void ValuesOfDifferentFamiliesAreNotOrdered()
    {
        _db.Execute("CREATE TABLE dbo.v (a SQL_VARIANT)");
        _db.Execute("INSERT INTO dbo.v (a) VALUES ('abc'), (5)");
        Assert.Equal(["0|1"], Cells("SELECT (SELECT COUNT(*) FROM dbo.v WHERE a < 3), (SELECT COUNT(*) FROM dbo.v WHERE a > 3)"));
        Assert.Equal(["5|0"], Cells("SELECT a, CASE WHEN a <= 'abc' THEN 1 ELSE 0 END FROM dbo.v WHERE a >= 5"));
    }

    [Fact]
    public void BuiltInFunctionsReturnTheirValues()
    {
        Assert.Equal(["B|1|z"], Cells("SELECT UPPER(name), LEN(name), COALESCE(NULL, 'z') FROM dbo.t WHERE id = 2"));
    }

    [Fact]
    public void MergeNotMatchedBySourceWithAConditionLeavesMatchedRowsAlone()
    {
        _db.Execute("CREATE TABLE dbo.m (id INT NOT NULL PRIMARY KEY)");
        _db.Execute("INSERT INTO dbo.m (id) VALUES (2)");
        _db.Execute("MERGE INTO dbo.t AS tgt USING dbo.m AS src ON tgt.id = src.id WHEN NOT MATCHED BY SOURCE AND tgt.name = 'b' THEN DELETE");
        _db.Execute("MERGE INTO dbo.t AS tgt USING dbo.m AS src ON tgt.id = src.id WHEN NOT MATCHED BY SOURCE AND tgt.id = 3 THEN UPDATE SET name = 'c'");
        Assert.Equal(["1|a", "2|b", "3|c"], Cells("SELECT id, name FROM dbo.t ORDER BY id"));
    }

    [Fact]
    public void UpdateGivingTwoRowsOneUniqueValueFailsAndLeavesTheRowsAlone()
    {
        _db.Execute("CREATE TABLE dbo.u (id INT NOT NULL PRIMARY KEY, k INT, n INT)");
        _db.Execute("CREATE UNIQUE INDEX ux ON dbo.u (k)");
        _db.Execute("INSERT INTO dbo.u (id, k, n) VALUES (1, 1, 1), (2, 2, 1)");
        var error = Assert.Throws<ElvitiaQueryException>(() => _db.Execute("UPDATE dbo.u SET k = 5 WHERE n = 1"));
        Assert.Contains("unique", error.Message);
        Assert.Equal(["1|1", "2|2"], Cells("SELECT id, k FROM dbo.u ORDER BY id"));

        // A join that matches one target row twice writes that row once and is no clash.
        _db.Execute("CREATE TABLE dbo.s (tid INT, name NVARCHAR(20))");
        _db.Execute("INSERT INTO dbo.s (tid, name) VALUES (1, 'x'), (1, 'x')");
        _db.Execute("UPDATE dbo.t SET name = s.name FROM dbo.t JOIN dbo.s s ON dbo.t.id = s.tid");
        Assert.Equal(["x"], Cells("SELECT name FROM dbo.t WHERE id = 1"));
    }

    [Fact]
    public void KeyPrefixSeekOnAUniqueCompositeIndexReturnsEveryMatch()
    {
        _db.Execute("CREATE TABLE dbo.p (id INT NOT NULL PRIMARY KEY, g INT, h INT, w NVARCHAR(10))");
        _db.Execute("CREATE UNIQUE INDEX pgh ON dbo.p (g, h)");
        _db.Execute("INSERT INTO dbo.p (id, g, h, w) VALUES (1, 1, 1, 'x'), (2, 1, 2, 'y'), (3, 2, 1, 'z')");
        Assert.Equal(["x", "y"], Cells("SELECT w FROM dbo.p WHERE g = 1").Order());
    }

    [Fact]
    public void WindowFramesCountRowsAndValueRanges()
    {
        Assert.Equal(["1|3", "2|3", "3|3"], Cells("SELECT id, COUNT(*) OVER () FROM dbo.t ORDER BY id"));
        Assert.Equal(["1|null", "2|1", "3|3"],
            Cells("SELECT id, SUM(id) OVER (ORDER BY id ROWS BETWEEN 2 PRECEDING AND 1 PRECEDING) FROM dbo.t ORDER BY id"));
        Assert.Equal(["1|3", "2|6", "3|5"],
            Cells("SELECT id, SUM(id) OVER (ORDER BY id DESC RANGE BETWEEN 1 PRECEDING AND 1 FOLLOWING) FROM dbo.t ORDER BY id"));
    }

    [Fact]
    public void UpdateFromAListWhoseTargetItemComesSecond()
    {
        _db.Execute("CREATE TABLE dbo.s (id INT NOT NULL PRIMARY KEY, name NVARCHAR(20))");
        _db.Execute("INSERT INTO dbo.s (id, name) VALUES (1, 'x'), (2, 'y')");
        _db.Execute("UPDATE dbo.t SET name = q.name FROM dbo.s q, dbo.t JOIN dbo.s r ON dbo.t.id = r.id WHERE q.id = 3 - dbo.t.id");
        Assert.Equal(["y", "x", "a"], Cells("SELECT name FROM dbo.t ORDER BY id"));
    }

    [Fact]
    public void CastToTextGivesText()
    {
        Assert.Equal(["2|1|2.5"], Cells("SELECT CAST(id AS NVARCHAR(10)), CAST(CAST(1 AS BIT) AS NVARCHAR(5)), CAST(2.5 AS NVARCHAR(10)) FROM dbo.t WHERE id = 2"));
        Assert.Equal(ElvitiaTypeCode.Utf8, _db.Query("SELECT CAST(id AS NVARCHAR(10)) FROM dbo.t WHERE id = 2").Rows[0][0].TypeCode);
        Assert.Equal(["b"], Cells("SELECT name FROM dbo.t WHERE CAST(id AS NVARCHAR(10)) = '2'"));
    }

    [Fact]
    public void OpenJsonTypeColumnNumbersStringsOneAndNumbersTwo()
    {
        Assert.Equal(["$.a|2", "$.b|1"], Cells("SELECT j.[key], j.type FROM OPENJSON(CAST('{\"a\": 7, \"b\": \"x\"}' AS JSON)) j ORDER BY j.[key]"));
    }

    [Fact]
    public void OpenJsonJoinKeepsItsOnCondition()
    {
        // The ON condition decides which shredded rows join, and which outer rows are padded.
        Assert.Equal(["1|1", "2|2"], Cells("SELECT t.id, j.value FROM dbo.t t JOIN OPENJSON(CAST('{\"a\": 1, \"b\": 2}' AS JSON)) j ON j.value = t.id ORDER BY t.id"));
        Assert.Equal(["1|1", "2|2", "3|null"], Cells("SELECT t.id, j.value FROM dbo.t t LEFT JOIN OPENJSON(CAST('{\"a\": 1, \"b\": 2}' AS JSON)) j ON j.value = t.id ORDER BY t.id"));
    }

    [Fact]
    public void BulkLoadRefusesADuplicateKeyUnlessTheLoaderVouchesForIt()
    {
        using (var transaction = _db.BeginTransaction())
        {
            var inBatch = Assert.Throws<ElvitiaQueryException>(() => _db.Engine.BulkInsert("t", ["id", "name"], [[ElvitiaValue.FromInt64(5), ElvitiaValue.FromString("x")], [ElvitiaValue.FromInt64(5), ElvitiaValue.FromString("y")]], transaction));
            Assert.Contains("unique", inBatch.Message);
            var stored = Assert.Throws<ElvitiaQueryException>(() => _db.Engine.BulkInsert("t", ["id", "name"], [[ElvitiaValue.FromInt64(2), ElvitiaValue.FromString("x")]], transaction));
            Assert.Contains("unique", stored.Message);
        }
        using (var transaction = _db.BeginTransaction())
        {
            Assert.Equal(2, _db.Engine.BulkInsert("t", ["id", "name"], [[ElvitiaValue.FromInt64(5), ElvitiaValue.FromString("x")], [ElvitiaValue.FromInt64(6), ElvitiaValue.FromString("y")]], transaction));
            transaction.Commit();
        }
        Assert.Equal(["x", "y"], Cells("SELECT name FROM dbo.t WHERE id > 4 ORDER BY id"));
    }

    [Fact]
    public void ASingleRowResultPrintsItself()
    {
        Assert.Contains("RowsAffected", _db.Query("SELECT COUNT(*) FROM dbo.t").ToString());
    }
}
