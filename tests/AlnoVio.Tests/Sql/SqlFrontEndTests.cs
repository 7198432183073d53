using AlnoVio.Primitives;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;
using AlnoVio.Values;

namespace AlnoVio.Tests.Sql;

/// <summary>
/// The SQL front end as 036's QueryEngine drives it: SqlParser → Binder against a SqlCatalog,
/// and SqlWriter for the text it re-executes.
/// </summary>
public sealed class SqlFrontEndTests
{
    private static SqlCatalog CatalogWith(string ddl)
    {
        var catalog = new SqlCatalog(new PathDictionary());
        // The table is both defined and added, so the Binder can resolve t by name.
        catalog.Add(catalog.DefineTable(new ObjectId(1), (CreateTableStatement)SqlParser.ParseStatement(ddl)));
        return catalog;
    }

    private static IReadOnlyList<SqlDiagnostic> Bind(SqlCatalog catalog, string sql)
    {
        var binder = new Binder(catalog, sql);
        binder.Bind(SqlParser.ParseStatement(sql));
        return binder.Diagnostics;
    }

    [Fact]
    public void Select_parses_and_writes_back_the_same_text()
    {
        const string sql = "SELECT a, b FROM dbo.t WHERE a > 1 ORDER BY b DESC";
        // The comparison is on the whole string, so the writer must reproduce keyword case,
        // spacing and DESC exactly.
        Assert.Equal(sql, SqlWriter.Write(SqlParser.ParseStatement(sql)));
    }

    [Fact]
    public void Grouped_select_with_builtins_binds_clean()
    {
        var catalog = CatalogWith("CREATE TABLE t (name nvarchar(40))");
        Assert.Empty(Bind(catalog, "SELECT UPPER(name), COUNT(*) FROM t GROUP BY name"));
    }

    [Fact]
    public void Unknown_function_is_reported()
    {
        // There is no FROM clause here, and the unknown name alone must raise UnknownFunction.
        var diagnostics = Bind(CatalogWith("CREATE TABLE t (name nvarchar(40))"), "SELECT NOSUCH(1)");
        Assert.Contains(diagnostics, d => d.Code == SqlErrorCode.UnknownFunction);
    }

    [Fact]
    public void Comparing_text_with_a_number_is_a_type_mismatch()
    {
        var diagnostics = Bind(CatalogWith("CREATE TABLE t (id bigint NOT NULL, name nvarchar(40))"),
            "SELECT id FROM t WHERE name = 1");
        Assert.Contains(diagnostics, d => d.Code == SqlErrorCode.TypeMismatch);
    }

    [Fact]
    public void Merge_target_without_alias_parses()
    {
        var merge = Assert.IsType<MergeStatement>(
            SqlParser.ParseStatement("MERGE INTO t USING s ON t.id = s.id WHEN MATCHED THEN UPDATE SET a = s.a"));
        Assert.Null(merge.TargetAlias);
    }

    [Fact]
    public void Syntax_error_reports_its_position()
    {
        const string sql = "SELECT a FROM t WHERE";
        var error = Assert.Throws<SqlSyntaxException>(() => SqlParser.ParseStatement(sql));
        // Input runs out after WHERE, so the error points at the end of the text, which is offset
        // 21 for this 21-character query.
        Assert.Equal(sql.Length, error.Diagnostics[0].Span.Start);
    }

    [Fact]
    public void Rewriter_returns_the_same_tree_when_nothing_changes()
    {
        var catalog = CatalogWith("CREATE TABLE t (id bigint NOT NULL, name nvarchar(40))");
        const string sql = "SELECT UPPER(name) FROM t WHERE id + 1 > 2";
        var statement = new Binder(catalog, sql).Bind(SqlParser.ParseStatement(sql));
        var where = statement.Select!.Where;
        // A rewriter that changes nothing must hand back the very same instance, not an equal
        // copy.
        Assert.Same(where, new NoChange().Visit(where));
        var renamed = new LiteralDoubler().Visit(where);
        Assert.NotSame(where, renamed);
        // WHERE id + 1 > 2 binds as (id + 1) > 2, so Left.Right is the literal 1, and the rewriter
        // turns it into 2.
        Assert.Equal("2", ((BoundLiteral)((BoundBinary)((BoundBinary)renamed).Left).Right).Value.ToString());
    }

    private sealed class NoChange : BoundTreeRewriter;

    private sealed class LiteralDoubler : BoundTreeRewriter
    {
        /// <summary>
        /// Only Int64 literals equal to 1 are replaced. Every other node goes to the base rewriter,
        /// which still reaches the nested literal.
        /// </summary>
        public override BoundExpression Visit(BoundExpression expression) =>
            expression is BoundLiteral { Value.TypeCode: ElvitiaTypeCode.Int64 } literal && literal.Value.AsInt64 == 1
                ? literal with { Value = ElvitiaValue.FromInt64(2) }
                : base.Visit(expression);
    }
}
