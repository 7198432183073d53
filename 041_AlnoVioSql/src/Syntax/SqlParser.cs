using System.Globalization;
using AlnoVio.Sql.Ast;
using AlnoVio.Values;
namespace AlnoVio.Sql.Syntax;
/// <summary>
/// Recursive-descent parser over the token array the lexer produces. An error is recorded as an
/// SqlDiagnostic and then thrown as the private ParseAbort. The script parser catches it per
/// statement and carries on, so one pass can collect several diagnostics.
/// </summary>
public sealed class SqlParser
{
    private readonly string _source;
    private readonly Token[] _tokens;
    private int _index;
    private readonly List<SqlDiagnostic> _diagnostics = new();
    public SqlParser(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        _source = source;
        // The lexer's diagnostics are copied in, so any lexer diagnostic makes Parse and the
        // static ParseExpression throw, even when the tokens it produced parse.
        var lexer = new SqlLexer(source, true);
        _tokens = lexer.Tokenize().ToArray();
        _diagnostics.AddRange(lexer.Diagnostics);
    }
    public IReadOnlyList<SqlDiagnostic> Diagnostics => _diagnostics;
    public static SqlScript Parse(string sql)
    {
        var parser = new SqlParser(sql);
        var script = parser.ParseScript();
        // Any diagnostic fails the whole script, including those from statements skipped by
        // recovery; the partly built script is never returned.
        if (parser._diagnostics.Count > 0)
            throw new SqlSyntaxException(sql, parser._diagnostics.ToArray());
        return script;
    }
    public static Statement ParseStatement(string sql)
    {
        var script = Parse(sql);
        // An empty script, or one holding only semicolons, has zero statements and is rejected
        // here just like a script holding two.
        if (script.Statements.Count != 1)
            throw new SqlSyntaxException($"expected one statement, found {script.Statements.Count}");
        return script.Statements[0];
    }
    public static Expression ParseExpression(string sql)
    {
        var parser = new SqlParser(sql);
        Expression expression;
        try
        {
            // The instance ParseExpression at the loosest floor; it shares its name with this
            // static entry point, which takes a string.
            expression = parser.ParseExpression(0);
            // Requiring EndOfFile means text left over after a complete expression fails here
            // rather than being ignored.
            parser.Expect(TokenKind.EndOfFile);
        }
        catch (ParseAbort)
        {
            throw new SqlSyntaxException(sql, parser._diagnostics.ToArray());
        }
        if (parser._diagnostics.Count > 0)
            throw new SqlSyntaxException(sql, parser._diagnostics.ToArray());
        return expression;
    }
    public SqlScript ParseScript()
    {
        var statements = new List<Statement>();
        // The script's span runs from the first token to the end of the source text.
        var start = Current.Span.Start;
        while (Current.Kind != TokenKind.EndOfFile)
        {
            // Stray semicolons between statements, including several in a row, are skipped without
            // producing a statement.
            if (Match(TokenKind.Semicolon))
                continue;
            // The index before the attempt, compared afterwards to detect a statement that made no
            // progress.
            var before = _index;
            try
            {
                statements.Add(ParseStatementCore());
            }
            catch (ParseAbort)
            {
                // An error does not end the script. Error has already recorded the diagnostic, and
                // parsing restarts at the next statement boundary, so one run reports every broken
                // statement rather than only the first.
                Resynchronise();
            }
            // Suppose a failed statement consumed nothing and resynchronising stopped at once on a
            // statement keyword. The index would then be where it started, and the loop would
            // retry the same token forever. The forced step means every pass moves, so the loop
            // always reaches EndOfFile.
            if (_index == before)
                Advance();
        }
        return new SqlScript(
            new SourceSpan(start, _source.Length - start),
            statements);
    }
    private Statement ParseStatementCore()
    {
        var start = Current.Span;
        // EXPLAIN is contextual and recursive, so EXPLAIN EXPLAIN SELECT … nests two explain
        // nodes. It is only recognised here. Inside a block, a WITH body or a routine body,
        // statements start at ParseStatementBody, where EXPLAIN is not accepted.
        if (MatchContextual("EXPLAIN"))
        {
            var inner = ParseStatementCore();
            return new ExplainStatement(start.To(Previous.Span), inner);
        }
        return ParseStatementBody();
    }
    private Statement ParseStatementBody()
    {
        // Arms are tried in order. The RELEASE and TRUNCATE guards only match Identifier tokens,
        // so they cannot take a keyword that a later arm owns. SET followed by a variable must
        // stay above bare SET, which would otherwise catch it as a session option. A bare BEGIN
        // here starts a transaction; BEGIN … END blocks are read only by ParseStatementOrBlock and
        // the routine body parsers.
        return Current.Kind switch
        {
            TokenKind.With => ParseWith(),
            TokenKind.LeftParen or TokenKind.Select => ParseSelectStatement(),
            TokenKind.Insert => ParseInsert(),
            TokenKind.Update => ParseUpdate(),
            TokenKind.Delete => ParseDelete(),
            TokenKind.Begin => ParseBeginTransaction(),
            TokenKind.Commit => ParseCommit(),
            TokenKind.Rollback => ParseRollback(),
            TokenKind.Savepoint => ParseSavepoint(),
            _ when MatchContextualPeek("RELEASE") => ParseReleaseSavepoint(),
            TokenKind.Create => ParseCreate(),
            TokenKind.Alter => ParseAlter(),
            TokenKind.Drop => ParseDrop(),
            TokenKind.Restore => ParseRestoreTable(),
            _ when MatchContextualPeek("TRUNCATE") => ParseTruncate(),
            TokenKind.Deny or TokenKind.Grant or TokenKind.Revoke => ParsePermission(),
            TokenKind.Merge => ParseMerge(),
            TokenKind.Execute => ParseExecute(),
            TokenKind.Declare => ParseDeclare(),
            TokenKind.Set when PeekKind(1) == TokenKind.Variable => ParseAssignment(),
            TokenKind.Set => ParseSessionSet(),
            TokenKind.Return => ParseReturn(),
            TokenKind.If => ParseIf(),
            TokenKind.While => ParseWhile(),
            TokenKind.Break => ParseBreak(),
            TokenKind.Continue => ParseContinue(),
            _ => throw Error(SqlErrorCode.UnexpectedToken, Current.Span, $"a statement cannot start with {Current.Describe(_source)}")
        };
    }
    // DECLARE @a INT, @b NVARCHAR(MAX) = 'x'
    // The list shares its shape with a routine's parameter list, so the entries
    // are read by the routine-parameter parser rather than a copy of it.
    private DeclareStatement ParseDeclare()
    {
        var start = Current.Span;
        Expect(TokenKind.Declare);
        var parameters = new List<RoutineParameter>();
        do
        {
            // At least one variable is required, and each takes the full parameter form: a type
            // and an optional = default.
            parameters.Add(ParseRoutineParameter());
        }
        while (Match(TokenKind.Comma));
        return new DeclareStatement(start.To(Previous.Span), parameters);
    }
    // SET option ON | OFF
    private SessionSetStatement ParseSessionSet()
    {
        var start = Current.Span;
        Expect(TokenKind.Set);
        // Only an identifier or quoted identifier names the option, so a keyword spelling is
        // refused. ON is a keyword token and OFF a contextual word, which is why the two are
        // tested differently below.
        if (Current.Kind is not (TokenKind.Identifier or TokenKind.QuotedIdentifier))
            throw Error(SqlErrorCode.UnexpectedToken, Current.Span,
                $"SET expects an option name or @variable, but found {Current.Describe(_source)}");
        var option = Current.Text;
        Advance();
        bool enabled;
        if (Match(TokenKind.On))
        {
            enabled = true;
        }
        else if (MatchContextualPeek("OFF"))
        {
            Advance();
            enabled = false;
        }
        else
        {
            throw Error(SqlErrorCode.UnexpectedToken, Current.Span,
                $"SET {option} expects ON or OFF, but found {Current.Describe(_source)}");
        }
        return new SessionSetStatement(start.To(Previous.Span), option, enabled);
    }
    // SET @name = expression — one variable per statement; several need several
    // SET statements, as in T-SQL.
    private AssignmentStatement ParseAssignment()
    {
        var start = Current.Span;
        Expect(TokenKind.Set);
        if (Current.Kind != TokenKind.Variable)
            throw Error(SqlErrorCode.ExpectedToken, Current.Span,
                $"SET assigns a variable written as @name, but found {Current.Describe(_source)}");
        var name = Current.Text;
        Advance();
        Expect(TokenKind.Equal);
        var value = ParseExpression(0);
        return new AssignmentStatement(start.To(Previous.Span), name, value);
    }
    // RETURN [expression]
    // The expression is optional because a procedure may return with no value;
    // Functions requires one, and that is enforced where a routine binds.
    private ReturnStatement ParseReturn()
    {
        var start = Current.Span;
        Expect(TokenKind.Return);
        // RETURN ends bare before END or ELSE, so it can close a block or the THEN branch of an IF
        // written without BEGIN … END.
        var endsHere = Current.Kind is TokenKind.Semicolon or TokenKind.EndOfFile
            or TokenKind.End or TokenKind.Else;
        if (endsHere)
            return new ReturnStatement(start.To(Previous.Span), null);
        var value = ParseExpression(0);
        return new ReturnStatement(start.To(Previous.Span), value);
    }
    // IF expression <statement-or-block> [ELSE <statement-or-block>]
    private IfStatement ParseIf()
    {
        var start = Current.Span;
        Expect(TokenKind.If);
        var condition = ParseExpression(0);
        var then = ParseStatementOrBlock();
        IReadOnlyList<Statement>? otherwise = null;
        // An ELSE after nested IFs written without blocks belongs to the innermost IF, which
        // reaches its own Match(Else) first.
        if (Match(TokenKind.Else))
            otherwise = ParseStatementOrBlock();
        return new IfStatement(start.To(Previous.Span), condition, then, otherwise);
    }
    // WHILE expression <statement-or-block>
    private WhileStatement ParseWhile()
    {
        var start = Current.Span;
        Expect(TokenKind.While);
        var condition = ParseExpression(0);
        var body = ParseStatementOrBlock();
        return new WhileStatement(start.To(Previous.Span), condition, body);
    }
    // BREAK
    private BreakStatement ParseBreak()
    {
        var start = Current.Span;
        Expect(TokenKind.Break);
        return new BreakStatement(start.To(Previous.Span));
    }
    // CONTINUE
    private ContinueStatement ParseContinue()
    {
        var start = Current.Span;
        Expect(TokenKind.Continue);
        return new ContinueStatement(start.To(Previous.Span));
    }
    // A branch or loop body is either a single statement or a BEGIN … END block.
    private IReadOnlyList<Statement> ParseStatementOrBlock()
    {
        // BEGIN TRANSACTION or BEGIN TRAN is a single statement, not a block, and goes to
        // ParseStatementBody below.
        if (Current.Kind == TokenKind.Begin && !NextIsTransactionKeyword())
        {
            Advance();
            var body = new List<Statement>();
            while (Current.Kind != TokenKind.End && Current.Kind != TokenKind.EndOfFile)
            {
                if (Match(TokenKind.Semicolon))
                    continue;
                // Each statement may be followed by its own semicolon. Statements here start at
                // ParseStatementBody, so EXPLAIN is not accepted inside a block.
                body.Add(ParseStatementBody());
                Match(TokenKind.Semicolon);
            }
            // A block that runs to the end of input fails here, on the missing END.
            Expect(TokenKind.End);
            // The emptiness check runs after END is consumed, so the diagnostic points at END.
            if (body.Count == 0)
                throw Error(SqlErrorCode.UnexpectedToken, Previous.Span,
                    "a BEGIN…END block cannot be empty — put at least one statement between BEGIN and END");
            return body;
        }
        return new[] { ParseStatementBody() };
    }
    private RestoreTableStatement ParseRestoreTable()
    {
        var start = Current.Span;
        Expect(TokenKind.Restore);
        Expect(TokenKind.Table);
        var sourceName = ParseObjectName();
        Expect(TokenKind.As);
        Expect(TokenKind.Of);
        // The restore point is named by an expression, so it may be a literal or a variable.
        var pointName = ParseExpression(0);
        Expect(TokenKind.To);
        var newName = ParseObjectName();
        return new RestoreTableStatement(start.To(Previous.Span), sourceName, pointName, newName);
    }
    // A query may be wrapped in outer parentheses, and an ORDER BY or OFFSET plus
    // FETCH tail is allowed after it — the tail lives on the statement, since a
    // query expression here is a set operation that has no place of its own.
    private SelectStatement ParseSelectStatement()
    {
        var start = Current.Span;
        var query = ParseQueryExpression();
        ParseOrderByOffsetFetch(out var orderBy, out var offset, out var fetch);
        return new SelectStatement(start.To(Previous.Span), query, orderBy, offset, fetch);
    }
    private void ParseOrderByOffsetFetch(out List<OrderByItem>? orderBy, out Expression? offset, out Expression? fetch)
    {
        orderBy = null;
        offset = null;
        fetch = null;
        if (Current.Kind == TokenKind.Order)
        {
            Advance();
            Expect(TokenKind.By);
            orderBy = new List<OrderByItem>();
            do
            {
                var itemStart = Current.Span;
                var expression = ParseExpression(0);
                // Ascending unless DESC is written; ASC is accepted and changes nothing.
                var direction = SortDirection.Ascending;
                if (Match(TokenKind.Desc))
                    direction = SortDirection.Descending;
                else
                    Match(TokenKind.Asc);
                orderBy.Add(new OrderByItem(itemStart.To(Previous.Span), expression, direction));
            }
            while (Match(TokenKind.Comma));
        }
        // FETCH is read only after OFFSET. A FETCH without OFFSET is left unconsumed for the
        // caller.
        if (Match(TokenKind.Offset))
        {
            offset = ParseExpression(0);
            // ROWS or ROW, NEXT or FIRST, and ONLY are optional noise words, so OFFSET 10 FETCH 5
            // parses the same as OFFSET 10 ROWS FETCH NEXT 5 ROWS ONLY.
            _ = MatchContextual("ROWS") || MatchContextual("ROW");
            if (MatchContextual("FETCH"))
            {
                _ = MatchContextual("NEXT") || MatchContextual("FIRST");
                fetch = ParseExpression(0);
                _ = MatchContextual("ROWS") || MatchContextual("ROW");
                _ = MatchContextual("ONLY");
            }
        }
    }
    private InsertStatement ParseInsert()
    {
        var start = Current.Span;
        Expect(TokenKind.Insert);
        // INTO is optional.
        Match(TokenKind.Into);
        // INSERT INTO @table … names a table variable — a table-valued parameter
        // in a CREATE FUNCTION … RETURNS @t TABLE body, which is how a multi-
        // statement TVF fills its return table. It is an ObjectName of one
        // synthetic part carrying the @text, so the binder can spot it from the
        // name's first character with no new AST node and no effect on any plan
        // shape that already dispatches on an ObjectName target.
        ObjectName target;
        if (Current.Kind == TokenKind.Variable)
        {
            var variableSpan = Current.Span;
            var variablePart = new NamePart(Current.Text, false);
            target = new ObjectName(variableSpan, new[] { variablePart });
            Advance();
        }
        else
        {
            target = ParseObjectName();
        }
        List<NamePart>? columns = null;
        // A column list needs a name right after the parenthesis. Any other opening parenthesis is
        // left for ParseInsertSource, which reads it as the start of a query.
        if (Current.Kind == TokenKind.LeftParen && TokenKindInfo.IsName(PeekKind(1)))
        {
            Advance();
            columns = new List<NamePart>();
            do
            {
                columns.Add(ParseNamePart());
            }
            while (Match(TokenKind.Comma));
            Expect(TokenKind.RightParen);
        }
        var source = ParseInsertSource();
        var returningColumns = TryParseReturning();
        return new InsertStatement(start.To(Previous.Span), target, columns, source, returningColumns);
    }
    private List<NamePart>? TryParseReturning()
    {
        if (!Match(TokenKind.Returning))
            return null;
        // RETURNING * gives an empty list, while no RETURNING clause gives null, so the two cases
        // must stay distinct.
        if (Match(TokenKind.Star))
            return new List<NamePart>();
        var columns = new List<NamePart>();
        do
        {
            columns.Add(ParseNamePart());
        }
        while (Match(TokenKind.Comma));
        return columns;
    }
    private InsertSource ParseInsertSource()
    {
        var start = Current.Span;
        // VALUES may hold several rows, and each row needs at least one expression. Rows of
        // different lengths are not compared here.
        if (Match(TokenKind.Values))
        {
            var rows = new List<IReadOnlyList<Expression>>();
            do
            {
                Expect(TokenKind.LeftParen);
                var row = new List<Expression>();
                do
                {
                    row.Add(ParseExpression(0));
                }
                while (Match(TokenKind.Comma));
                Expect(TokenKind.RightParen);
                rows.Add(row);
            }
            while (Match(TokenKind.Comma));
            return new ValuesInsertSource(start.To(Previous.Span), rows);
        }
        // Anything other than VALUES must be a query: a SELECT or a parenthesised one.
        var query = ParseQueryExpression();
        return new QueryInsertSource(start.To(Previous.Span), query);
    }
    private UpdateStatement ParseUpdate()
    {
        var start = Current.Span;
        Expect(TokenKind.Update);
        var target = ParseObjectName();
        var alias = TryParseAlias();
        Expect(TokenKind.Set);
        var assignments = new List<SetClause>();
        do
        {
            var columnStart = Current.Span;
            // Never consumes the assignment's `=`, which would otherwise be
            // read as an equality comparison.
            var column = ParseExpression(5);
            Expect(TokenKind.Equal);
            var value = ParseExpression(0);
            assignments.Add(new SetClause(columnStart.To(Previous.Span), column, value));
        }
        while (Match(TokenKind.Comma));
        // Clauses are read in this fixed order: SET, FROM, WHERE, RETURNING.
        var from = Match(TokenKind.From) ? ParseTableReferenceList() : null;
        var where = Match(TokenKind.Where) ? ParseExpression(0) : null;
        var returningColumns = TryParseReturning();
        return new UpdateStatement(start.To(Previous.Span), target, alias, assignments, from, where, returningColumns);
    }
    // DELETE [FROM] <target> [[AS] <alias>] [FROM <list>] [WHERE <expr>]
    // The optional second FROM is the T-SQL USING clause: it joins further
    // tables in to decide which target rows to remove.
    private DeleteStatement ParseDelete()
    {
        var start = Current.Span;
        Expect(TokenKind.Delete);
        // The first FROM is optional, so DELETE t and DELETE FROM t parse alike.
        Match(TokenKind.From);
        var target = ParseObjectName();
        var alias = TryParseAlias();
        var from = Match(TokenKind.From) ? ParseTableReferenceList() : null;
        var where = Match(TokenKind.Where) ? ParseExpression(0) : null;
        return new DeleteStatement(start.To(Previous.Span), target, alias, from, where);
    }
    // WITH <name> [(<column>, …)] AS (<query>) [, …] <statement>
    private WithStatement ParseWith()
    {
        var start = Current.Span;
        Expect(TokenKind.With);
        // RECURSIVE is optional; whether it was written is kept on the statement.
        var recursive = TokenKindInfo.IsName(Current.Kind)
            && string.Equals(Current.Text, "RECURSIVE", StringComparison.OrdinalIgnoreCase);
        if (recursive)
            Advance();
        var definitions = new List<CommonTableExpression>();
        do
        {
            var definitionStart = Current.Span;
            var name = ParseNamePart();
            // An empty list, not null, when no column names are written.
            var columns = new List<NamePart>();
            if (Match(TokenKind.LeftParen))
            {
                do
                {
                    columns.Add(ParseNamePart());
                }
                while (Match(TokenKind.Comma));
                Expect(TokenKind.RightParen);
            }
            Expect(TokenKind.As);
            // The CTE's query must be parenthesised.
            Expect(TokenKind.LeftParen);
            var query = ParseQueryExpression();
            Expect(TokenKind.RightParen);
            definitions.Add(new CommonTableExpression(
                definitionStart.To(Previous.Span), name, columns, query));
        }
        while (Match(TokenKind.Comma));
        // One WITH per statement, as in MSSQL: a second one is rejected outright
        // rather than silently ignored, so the mistake is caught at the point of
        // writing. The remedy is offered rather than just the refusal.
        if (Current.Kind == TokenKind.With)
            throw Error(SqlErrorCode.UnsupportedSyntax, Current.Span,
                "a statement takes one WITH clause: write the extra queries as more names in this one");
        // The body is any statement ParseStatementBody accepts, so a WITH may precede INSERT,
        // UPDATE or DELETE as well as SELECT. The WITH check above must run first, because a WITH
        // reaching here would recurse into ParseWith.
        var statement = ParseStatementBody();
        return new WithStatement(start.To(Previous.Span), definitions, statement, recursive);
    }
    private TruncateStatement ParseTruncate()
    {
        var start = Current.Span;
        // Consumes TRUNCATE, which the dispatch has already checked.
        Advance();
        // TABLE or COLLECTION may follow, or neither, but not both.
        if (!Match(TokenKind.Table))
            Match(TokenKind.Collection);
        return new TruncateStatement(start.To(Previous.Span), ParseObjectName());
    }
    private MergeStatement ParseMerge()
    {
        var start = Current.Span;
        Expect(TokenKind.Merge);
        Match(TokenKind.Into);
        var target = ParseObjectName();
        var alias = MatchContextualPeek("USING") ? null : TryParseAlias();
        // USING is contextual, so it is tested by spelling and consumed separately.
        if (!MatchContextualPeek("USING"))
            throw Error(SqlErrorCode.UnexpectedToken, Current.Span, "a MERGE needs USING after its target");
        Advance();
        var source = ParseTableReference();
        Expect(TokenKind.On);
        var on = ParseExpression(0);
        var clauses = new List<MergeClause>();
        // Clauses are kept in the order written.
        while (Current.Kind == TokenKind.When)
            clauses.Add(ParseMergeClause());
        if (clauses.Count == 0)
            throw Error(SqlErrorCode.ExpectedExpression, Current.Span,
                "a MERGE needs at least one WHEN clause: without one it reads the source and does nothing with it");
        return new MergeStatement(start.To(Previous.Span), target, alias, source, on, clauses);
    }
    private void ExpectContextual(string keyword)
    {
        if (!MatchContextualPeek(keyword))
            throw Error(SqlErrorCode.UnexpectedToken, Current.Span, "expected " + keyword + " but found " + Current.Describe(_source));
        Advance();
    }
    private MergeClause ParseMergeClause()
    {
        var start = Current.Span;
        Expect(TokenKind.When);
        var match = MergeMatch.Matched;
        if (Match(TokenKind.Not))
        {
            ExpectContextual("MATCHED");
            match = MergeMatch.NotMatchedByTarget;
            // BY SOURCE / BY TARGET are the only way the NOT MATCHED condition
            // names which table the missing row came from; bare NOT MATCHED is
            // accepted and read as BY TARGET.
            if (Match(TokenKind.By))
            {
                match = MatchContextualPeek("SOURCE") ? MergeMatch.NotMatchedBySource : MergeMatch.NotMatchedByTarget;
                Advance();
            }
        }
        else
        {
            ExpectContextual("MATCHED");
        }
        Expression? condition = null;
        // AND adds a further condition to the clause, which ends at THEN.
        if (Match(TokenKind.And))
            condition = ParseExpression(0);
        Expect(TokenKind.Then);
        // After THEN comes DELETE, UPDATE SET … or INSERT; anything else fails at Expect(Insert).
        // The lists belonging to the other actions are left empty.
        if (Match(TokenKind.Delete))
            return new MergeClause(start.To(Previous.Span), match, MergeActionKind.Delete, Array.Empty<SetClause>(), Array.Empty<NamePart>(), Array.Empty<Expression>(), condition);
        if (Match(TokenKind.Update))
        {
            Expect(TokenKind.Set);
            var assignments = new List<SetClause>();
            do
            {
                var columnStart = Current.Span;
                // The same floor of 5 as in UPDATE, so the = is left for Expect.
                var column = ParseExpression(5);
                Expect(TokenKind.Equal);
                assignments.Add(new SetClause(columnStart.To(Previous.Span), column, ParseExpression(0)));
            }
            while (Match(TokenKind.Comma));
            return new MergeClause(start.To(Previous.Span), match, MergeActionKind.Update, assignments, Array.Empty<NamePart>(), Array.Empty<Expression>(), condition);
        }
        Expect(TokenKind.Insert);
        var columns = new List<NamePart>();
        // INSERT's column list is optional. VALUES is required and takes exactly one row.
        if (Match(TokenKind.LeftParen))
        {
            do
            {
                columns.Add(ParseNamePart());
            }
            while (Match(TokenKind.Comma));
            Expect(TokenKind.RightParen);
        }
        Expect(TokenKind.Values);
        Expect(TokenKind.LeftParen);
        var values = new List<Expression>();
        do
        {
            values.Add(ParseExpression(0));
        }
        while (Match(TokenKind.Comma));
        Expect(TokenKind.RightParen);
        return new MergeClause(start.To(Previous.Span), match, MergeActionKind.Insert, Array.Empty<SetClause>(), columns, values, condition);
    }
    private BeginTransactionStatement ParseBeginTransaction()
    {
        var start = Current.Span;
        Expect(TokenKind.Begin);
        // TRANSACTION is optional. A name token after it is taken as the transaction's name.
        Match(TokenKind.Transaction);
        NamePart? name = TokenKindInfo.IsName(Current.Kind) ? ParseNamePart() : null;
        return new BeginTransactionStatement(start.To(Previous.Span), name);
    }
    // EXECUTE <procedure> [<argument> [, …]]
    private Statement ParseExecute()
    {
        var start = Current.Span;
        Expect(TokenKind.Execute);
        // An immediately following `(` is the dynamic form's string, EXECUTE (expr).
        // A bracketed single static name — `EXECUTE (p1)` — is still the static
        // form, so the dynamic read needs more than its paren: the token after
        // the paren must not itself be a name.
        if (Current.Kind == TokenKind.LeftParen && PeekKind(1) is not (TokenKind.Identifier or TokenKind.QuotedIdentifier))
        {
            Advance();
            var expression = ParseExpression(0);
            Expect(TokenKind.RightParen);
            return new ExecuteDynamicStatement(start.To(Previous.Span), expression);
        }
        // A single static name may sit in parentheses — `EXECUTE (usp_Division)`.
        // The paren group holds exactly one name with no arguments, so it cannot
        // be mistaken for an argument list and can simply be unwrapped.
        var parenthesized = Match(TokenKind.LeftParen);
        var name = ParseObjectName();
        if (parenthesized)
            Expect(TokenKind.RightParen);
        var arguments = new List<ExecuteArgument>();
        switch (Current.Kind)
        {
            // These tokens end an EXECUTE with no arguments, so EXEC p can stand before END, ELSE
            // or a semicolon.
            case TokenKind.EndOfFile:
            case TokenKind.Semicolon:
            case TokenKind.End:
            case TokenKind.Else:
                break;
            default:
                do
                {
                    arguments.Add(ParseExecuteArgument());
                }
                while (Match(TokenKind.Comma));
                break;
        }
        return new ExecuteStatement(start.To(Previous.Span), name, arguments);
    }
    // `@variable = expression` names its parameter; anything else is positional.
    private ExecuteArgument ParseExecuteArgument()
    {
        var start = Current.Span;
        // A variable followed by = names its parameter. A variable on its own is a positional
        // argument.
        if (Current.Kind == TokenKind.Variable && PeekKind(1) == TokenKind.Equal)
        {
            var variable = Current.Text;
            Advance();
            Expect(TokenKind.Equal);
            var value = ParseExpression(0);
            return new ExecuteArgument(start.To(Previous.Span), variable, value);
        }
        return new ExecuteArgument(start, null, ParseExpression(0));
    }
    private CommitStatement ParseCommit()
    {
        var start = Current.Span;
        Expect(TokenKind.Commit);
        Match(TokenKind.Transaction);
        NamePart? name = TokenKindInfo.IsName(Current.Kind) ? ParseNamePart() : null;
        return new CommitStatement(start.To(Previous.Span), name);
    }
    private RollbackStatement ParseRollback()
    {
        var start = Current.Span;
        Expect(TokenKind.Rollback);
        Match(TokenKind.Transaction);
        NamePart? name = null;
        // ROLLBACK TO [SAVEPOINT] name and ROLLBACK [TRANSACTION] name fill the same name slot, so
        // the node does not record which spelling was used.
        if (Match(TokenKind.To))
        {
            Match(TokenKind.Savepoint);
            name = ParseNamePart();
        }
        else if (TokenKindInfo.IsName(Current.Kind))
        {
            name = ParseNamePart();
        }
        return new RollbackStatement(start.To(Previous.Span), name);
    }
    private SavepointStatement ParseSavepoint()
    {
        var start = Current.Span;
        Expect(TokenKind.Savepoint);
        var name = ParseNamePart();
        return new SavepointStatement(start.To(Previous.Span), name);
    }
    // RELEASE [SAVEPOINT] <name>
    private ReleaseSavepointStatement ParseReleaseSavepoint()
    {
        var start = Current.Span;
        ExpectContextual("RELEASE");
        // SAVEPOINT is optional.
        Match(TokenKind.Savepoint);
        var name = ParseNamePart();
        return new ReleaseSavepointStatement(start.To(Previous.Span), name);
    }
    // UNION / EXCEPT and INTERSECT combine queries. INTERSECT is the tight-
    // binding one, so the expression above parses a complete primary and only
    // descends when the operator it reads is at least as tight.
    private QueryExpression ParseQueryExpression(int minPrecedence = 0)
    {
        var left = ParseQueryPrimary();
        while (true)
        {
            var precedence = Current.Kind switch
            {
                TokenKind.Intersect => 2,
                TokenKind.Except or TokenKind.Union => 1,
                _ => 0
            };
            // 0 means the token is not a set operator at all.
            if (precedence == 0 || precedence < minPrecedence)
                return left;
            var set = Current.Kind switch
            {
                TokenKind.Union => SetOperator.Union,
                TokenKind.Except => SetOperator.Except,
                _ => SetOperator.Intersect
            };
            Advance();
            // ALL is recorded. DISTINCT is accepted and dropped, leaving the flag false exactly as
            // when neither word is written.
            var all = Match(TokenKind.All);
            Match(TokenKind.Distinct);
            // The right side is parsed with the floor raised by one, so equal operators group
            // left. A UNION B EXCEPT C reads as (A UNION B) EXCEPT C. A UNION B INTERSECT C reads
            // as A UNION (B INTERSECT C), because INTERSECT's 2 meets the floor of 2 set for
            // UNION's right side.
            var right = ParseQueryExpression(precedence + 1);
            left = new SetOperationQuery(left.Span.To(right.Span), set, left, right, all);
        }
    }
    private QueryExpression ParseQueryPrimary()
    {
        // A parenthesis starts a nested query expression, which may itself contain set operators.
        if (Current.Kind == TokenKind.LeftParen)
        {
            var start = Current.Span;
            Advance();
            var inner = ParseQueryExpression();
            Expect(TokenKind.RightParen);
            return new ParenthesizedQuery(start.To(Previous.Span), inner);
        }
        return ParseSelectQuery();
    }
    private SelectQuery ParseSelectQuery()
    {
        var start = Current.Span;
        Expect(TokenKind.Select);
        // DISTINCT and ALL are exclusive. ALL is looked for only when DISTINCT was not written,
        // and it is not recorded.
        var distinct = Match(TokenKind.Distinct);
        if (!distinct)
            Match(TokenKind.All);
        Expression? top = null;
        if (Match(TokenKind.Top))
            // Tighter than any comparison.
            top = ParseExpression(7);
        var select = new List<SelectElement>();
        do
        {
            // At least one select element is required.
            select.Add(ParseSelectElement());
        }
        while (Match(TokenKind.Comma));
        // Clauses are read in the fixed order FROM, WHERE, GROUP BY, HAVING. ORDER BY and OFFSET
        // are read by the caller.
        var from = Match(TokenKind.From) ? ParseTableReferenceList() : null;
        var where = Match(TokenKind.Where) ? ParseExpression(0) : null;
        List<Expression>? groupBy = null;
        if (Match(TokenKind.Group))
        {
            Expect(TokenKind.By);
            groupBy = new List<Expression>();
            do
            {
                groupBy.Add(ParseExpression(0));
            }
            while (Match(TokenKind.Comma));
        }
        var having = Match(TokenKind.Having) ? ParseExpression(0) : null;
        return new SelectQuery(start.To(Previous.Span), select, distinct, top, from, where, groupBy, having);
    }
    private SelectElement ParseSelectElement()
    {
        var start = Current.Span;
        var expression = ParseExpression(0);
        var alias = TryParseAlias();
        return new SelectElement(start.To(Previous.Span), expression, alias);
    }
    private List<TableReference> ParseTableReferenceList()
    {
        var references = new List<TableReference>();
        do
        {
            references.Add(ParseTableReference());
        }
        while (Match(TokenKind.Comma));
        return references;
    }
    private TableReference ParseTableReference()
    {
        var left = ParseTablePrimary();
        while (true)
        {
            // PIVOT and UNPIVOT are contextual rather than reserved, so neither
            // is taken from a keyword table: either may also be an ordinary
            // table or view name, and the parentheses that follow settle which.
            if (TokenKindInfo.IsName(Current.Kind)
                && string.Equals(Current.Text, "PIVOT", StringComparison.OrdinalIgnoreCase))
            {
                left = ParsePivot(left);
                continue;
            }
            if (TokenKindInfo.IsName(Current.Kind)
                && string.Equals(Current.Text, "UNPIVOT", StringComparison.OrdinalIgnoreCase))
            {
                left = ParseUnpivot(left);
                continue;
            }
            // APPLY is tested before the join switch, which maps a bare CROSS to CROSS JOIN. In
            // the other order, CROSS APPLY would reach Expect(Join) and fail.
            if ((Current.Kind is TokenKind.Cross or TokenKind.Outer) && PeekKind(1) == TokenKind.Apply)
            {
                var outerApply = Current.Kind == TokenKind.Outer;
                Advance();
                Advance();
                var inner = ParseTablePrimary();
                left = new ApplyTableReference(left.Span.To(inner.Span), outerApply, left, inner);
                continue;
            }
            var kind = Current.Kind switch
            {
                TokenKind.Join => (JoinKind?)JoinKind.Inner,
                TokenKind.Inner => JoinKind.Inner,
                TokenKind.Left => JoinKind.Left,
                TokenKind.Right => JoinKind.Right,
                TokenKind.Full => JoinKind.Full,
                TokenKind.Cross => JoinKind.Cross,
                _ => null
            };
            if (kind is null)
                return left;
            // A bare JOIN is its own keyword. Any other kind word is consumed here, with an
            // optional OUTER after it, before JOIN itself is required.
            if (Current.Kind != TokenKind.Join)
            {
                Advance();
                Match(TokenKind.Outer);
            }
            Expect(TokenKind.Join);
            // The right side is a single primary, so joins chain to the left: a JOIN b ON x JOIN c
            // ON y builds ((a JOIN b) JOIN c). A nested join on the right needs its own
            // parentheses.
            var right = ParseTablePrimary();
            Expression? condition = null;
            if (Match(TokenKind.On))
                condition = ParseExpression(0);
            else if (kind != JoinKind.Cross)
                throw Error(SqlErrorCode.JoinNeedsCondition, Current.Span,
                    $"a {DescribeJoin(kind.Value)} needs an ON condition — write CROSS JOIN if every combination really is intended");
            left = new JoinTableReference(left.Span.To(right.Span), kind.Value, left, right, condition);
        }
    }
    // x PIVOT (SUM(amount) FOR year IN (2025, 2026)) AS p
    //
    // The aggregate is parsed as a function call, since it is one and nothing
    // about it differs from SUM(x) written anywhere else. The name after FOR and
    // each IN entry are names or literals rather than expressions, because that
    // is their meaning: a column whose values become columns (named unquoted or
    // with [] for spaces), and a literal that becomes a column *name*.
    private PivotTableReference ParsePivot(TableReference source)
    {
        var start = source.Span;
        Advance();
        Expect(TokenKind.LeftParen);
        // The aggregate may be spelled with the engine's reserved aggregate names
        // — SUM, AVG, MIN, MAX, COUNT — which the lexer types as keywords; it is
        // still one call, so keywords in head position stand in for names here.
        if (Current.Kind is not (TokenKind.Identifier or TokenKind.QuotedIdentifier)
            && !TokenKindInfo.IsKeyword(Current.Kind))
            throw Error(SqlErrorCode.ExpectedToken, Current.Span,
                $"PIVOT expects an aggregate call such as SUM(amount), and found {Current.Describe(_source)}");
        var nameStart = Current.Span;
        // ParseObjectName also admits a qualified aggregate name.
        var function = ParseObjectName();
        if (Current.Kind != TokenKind.LeftParen)
            throw Error(SqlErrorCode.ExpectedToken, Current.Span,
                "PIVOT's aggregate must be a function call, as in SUM(amount)");
        var aggregate = (FunctionCallExpression)ParseFunctionCall(function, nameStart);
        // After the call come FOR, the pivot column, and IN with its own parentheses. The two
        // closing parentheses below end the IN list and then the PIVOT group.
        Expect(TokenKind.For);
        var pivotColumn = ParseObjectName();
        Expect(TokenKind.In);
        Expect(TokenKind.LeftParen);
        var values = new List<PivotValue>();
        do
        {
            values.Add(ParsePivotValue());
        }
        while (Match(TokenKind.Comma));
        Expect(TokenKind.RightParen);
        Expect(TokenKind.RightParen);
        // Unlike a plain table, a PIVOT or UNPIVOT result must be aliased.
        var alias = TryParseAlias()
            ?? throw Error(SqlErrorCode.DerivedTableNeedsAlias, Current.Span, "PIVOT needs an alias, as in PIVOT (…) AS p");
        if (values.Count == 0)
            throw Error(SqlErrorCode.UnexpectedToken, Previous.Span, "PIVOT's IN list cannot be empty");
        return new PivotTableReference(start.To(Previous.Span), source, aggregate, pivotColumn, values, alias);
    }
    // x UNPIVOT (value FOR header IN (a, b)) AS u
    private UnpivotTableReference ParseUnpivot(TableReference source)
    {
        var start = source.Span;
        Advance();
        Expect(TokenKind.LeftParen);
        var valueColumn = ParseNamePart();
        Expect(TokenKind.For);
        var nameColumn = ParseNamePart();
        Expect(TokenKind.In);
        Expect(TokenKind.LeftParen);
        var unpivotColumns = new List<NamePart>();
        do
        {
            unpivotColumns.Add(ParseNamePart());
        }
        while (Match(TokenKind.Comma));
        Expect(TokenKind.RightParen);
        Expect(TokenKind.RightParen);
        var alias = TryParseAlias()
            ?? throw Error(SqlErrorCode.DerivedTableNeedsAlias, Current.Span, "UNPIVOT needs an alias, as in UNPIVOT (…) AS u");
        if (unpivotColumns.Count == 0)
            throw Error(SqlErrorCode.UnexpectedToken, Previous.Span, "UNPIVOT's IN list cannot be empty");
        return new UnpivotTableReference(start.To(Previous.Span), source, valueColumn, nameColumn, unpivotColumns, alias);
    }
    // One IN entry. A literal stays a constant and its value becomes the
    // header; a name becomes a constant of its own spelling, read as a number
    // when it is one.
    private PivotValue ParsePivotValue()
    {
        var start = Current.Span;
        if (TokenKindInfo.IsLiteral(Current.Kind))
        {
            var literal = ParseExpression(0);
            var header = literal is LiteralExpression constant
                ? constant.Value.TypeCode switch
                {
                    ElvitiaTypeCode.Int64 => constant.Value.AsInt64.ToString(CultureInfo.InvariantCulture),
                    ElvitiaTypeCode.Utf8 => constant.Value.AsString,
                    _ => constant.Value.ToString()
                }
                : null;
            // A literal whose parse runs on into a wider expression, such as 2025 + 1, is not a
            // LiteralExpression, so its header falls back to the text "pivot".
            return new PivotValue(start.To(Previous.Span), literal, header ?? "pivot");
        }
        var name = ParseNamePart();
        // The name as written becomes the header text: for an unquoted number
        // it is the literal's value (1 stays a number in the result), and for
        // any other name it is the string itself.
        var spelled = name.Value;
        // A name that parses as an integer becomes a number. [2025] gives the Int64 constant 2025
        // with header "2025", while [North] gives the string constant 'North'.
        Expression headerLiteral = long.TryParse(spelled, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer)
            ? new LiteralExpression(start.To(Previous.Span), ElvitiaValue.FromInt64(integer))
            : new LiteralExpression(start.To(Previous.Span), ElvitiaValue.FromString(spelled));
        return new PivotValue(start.To(Previous.Span), headerLiteral, spelled);
    }
    // WITH (<column> <type> [N'<path>'], …) after OPENJSON(text). The path is an
    // optional string literal.
    private List<OpenJsonColumn>? TryParseOpenJsonWith()
    {
        // WITH is taken only when a parenthesis follows it, so a WITH that starts something else
        // is left alone.
        if (Current.Kind != TokenKind.With || PeekKind(1) != TokenKind.LeftParen)
            return null;
        Advance();
        Expect(TokenKind.LeftParen);
        var columns = new List<OpenJsonColumn>();
        do
        {
            var start = Current.Span;
            var name = ParseNamePart();
            var type = ParseDataType();
            string? path = null;
            // The path is the literal's value rather than its source text.
            if (Current.Kind == TokenKind.StringLiteral)
            {
                path = Current.Value.AsString;
                Advance();
            }
            columns.Add(new OpenJsonColumn(start.To(Previous.Span), name, type, path));
        }
        while (Match(TokenKind.Comma));
        Expect(TokenKind.RightParen);
        return columns;
    }
    private static string DescribeJoin(JoinKind kind) => kind switch
    {
        JoinKind.Inner => "JOIN",
        JoinKind.Left => "LEFT JOIN",
        JoinKind.Right => "RIGHT JOIN",
        JoinKind.Full => "FULL JOIN",
        _ => "CROSS JOIN"
    };
    private TableReference ParseTablePrimary()
    {
        var start = Current.Span;
        if (Current.Kind == TokenKind.LeftParen)
        {
            Advance();
            // A second parenthesis or a SELECT after the first marks a query. Anything else is
            // read as a bracketed table reference, such as (a JOIN b ON …).
            if (Current.Kind is TokenKind.LeftParen or TokenKind.Select)
            {
                var inner = ParseQueryExpression();
                // ORDER BY and OFFSET … FETCH are allowed inside a derived table's parentheses and
                // are kept on the node.
                ParseOrderByOffsetFetch(out var orderBy, out var offset, out var fetch);
                Expect(TokenKind.RightParen);
                // A derived table is a query with rows and no name, so the name
                // the rest of the query refers to its columns by has to be
                // supplied — and at parse time, where the diagnostic can point
                // at the parenthesis that needed it rather than at whatever
                // name failed to resolve much later.
                var alias = TryParseAlias();
                var columnAliases = TryParseColumnAliasList();
                // The alias check comes after the optional column list, so the error span runs
                // from the opening parenthesis to the last token read.
                if (alias is null)
                    throw Error(SqlErrorCode.DerivedTableNeedsAlias, start.To(Previous.Span),
                        "a subquery used as a source needs an alias, as in (SELECT …) AS t");
                return new DerivedTableReference(start.To(Previous.Span), inner, alias, columnAliases, orderBy, offset, fetch);
            }
            var table = ParseTableReference();
            Expect(TokenKind.RightParen);
            return new ParenthesizedTableReference(start.To(Previous.Span), table);
        }
        var name = ParseObjectName();
        // A table followed by parentheses is a table-valued function call —
        // OPENJSON(@json) or OPENROWSET(BULK '…', SINGLE_BLOB) — which is parsed
        // first so that the call can carry an alias of its own like any source.
        if (Current.Kind == TokenKind.LeftParen)
        {
            var call = (FunctionCallExpression)ParseFunctionCall(name, start);
            var alias = TryParseAlias();
            var columnAliases = TryParseColumnAliasList();
            // OPENJSON(...) WITH (...) takes the alias before the WITH clause and
            // is read again after it, so either order parses.
            var withColumns = TryParseOpenJsonWith();
            // Fills the alias only when none came before WITH. An alias written in both places
            // leaves the second one unread here.
            alias ??= TryParseAlias();
            return new FunctionTableReference(start.To(Previous.Span), call, alias, columnAliases, withColumns);
        }
        // FOR SYSTEM_TIME falls here rather than with the table-valued sources
        // above: it qualifies the table it follows, so it must be parsed once
        // the object name and call test have settled which of the two forms
        // this is.
        var temporal = Current.Kind == TokenKind.For ? ParseTemporalClause() : null;
        var tableAlias = TryParseAlias();
        return new NamedTableReference(start.To(Previous.Span), name, tableAlias, temporal);
    }
    // FOR SYSTEM_TIME ALL
    // FOR SYSTEM_TIME AS OF <point>
    // FOR SYSTEM_TIME FROM <from> TO <to>
    // FOR SYSTEM_TIME BETWEEN <from> AND <to>
    // FOR SYSTEM_TIME CONTAINED IN (<start>, <end>)
    //
    // The points are expressions rather than names, since they are almost always
    // a parameter or a string literal and a whole expression costs nothing extra.
    // BETWEEN's AND needs its own parse: left to the general expression grammar
    // it would bind to the end of the *clause* as a logical connective, which
    // would swallow the table's alias and whatever followed it.
    private TemporalClause ParseTemporalClause()
    {
        var start = Current.Span;
        Expect(TokenKind.For);
        Expect(TokenKind.SystemTime);
        if (Match(TokenKind.All))
            return new TemporalClause(start.To(Previous.Span), TemporalKind.All, null, null);
        if (Match(TokenKind.As))
        {
            Expect(TokenKind.Of);
            // The points use a floor of 3, the floor the BETWEEN predicate gives its bounds so
            // they stop before AND.
            var point = ParseExpression(3);
            return new TemporalClause(start.To(Previous.Span), TemporalKind.AsOf, point, null);
        }
        if (Match(TokenKind.From))
        {
            var from = ParseExpression(3);
            Expect(TokenKind.To);
            var to = ParseExpression(3);
            return new TemporalClause(start.To(Previous.Span), TemporalKind.FromTo, from, to);
        }
        if (Match(TokenKind.Between))
        {
            var from = ParseExpression(3);
            Expect(TokenKind.And);
            var to = ParseExpression(3);
            return new TemporalClause(start.To(Previous.Span), TemporalKind.Between, from, to);
        }
        // Any form not matched above falls through to this Expect and fails there.
        Expect(TokenKind.Contained);
        Expect(TokenKind.In);
        Expect(TokenKind.LeftParen);
        // The bounds sit inside parentheses and are separated by a comma, so a full expression
        // cannot overrun them.
        var containedFrom = ParseExpression(0);
        Expect(TokenKind.Comma);
        var containedTo = ParseExpression(0);
        Expect(TokenKind.RightParen);
        return new TemporalClause(start.To(Previous.Span), TemporalKind.ContainedIn, containedFrom, containedTo);
    }
    // Precedence climbing over the active grammar. The operand is parsed first,
    // then every operator that binds at least as tightly as the caller's floor.
    //
    // NOT is recognised in its infix position too: NOT IN, NOT LIKE and NOT
    // BETWEEN follow their operand, so a NOT seen here is read together with
    // the predicate keyword after it.
    //
    // NOT EXISTS is handled in ParseUnary, which folds the negation into the
    // EXISTS node rather than wrapping it as NOT (EXISTS …).
    private Expression ParseExpression(int minPrecedence)
    {
        var left = ParseUnary();
        while (true)
        {
            // Both tokens are checked, so a NOT followed by anything other than BETWEEN, IN or
            // LIKE is not read as a negated predicate here.
            var negated = Current.Kind == TokenKind.Not
                && PeekKind(1) is TokenKind.Between or TokenKind.In or TokenKind.Like;
            // The negated predicates are treated as level 4, so under a floor above 4 the NOT is
            // left unconsumed for an outer call.
            if (negated && 4 >= minPrecedence)
            {
                Advance();
                left = ParsePostfixPredicate(left, true);
                continue;
            }
            // A precedence of 0 ends the expression. An operator below the caller's floor also
            // ends it, and is left for an outer call to consume.
            var precedence = Precedence.Infix(Current.Kind);
            if (precedence == 0 || precedence < minPrecedence)
                return left;
            // IS, BETWEEN, IN, LIKE, COLLATE and the JSON operators have their own readers; every
            // other infix token is a binary operator.
            left = Current.Kind switch
            {
                TokenKind.Is => ParseIsPredicate(left),
                TokenKind.Between or TokenKind.In or TokenKind.Like => ParsePostfixPredicate(left, false),
                TokenKind.Collate => ParseCollate(left),
                TokenKind.Arrow or TokenKind.ArrowText => ParseJsonAccess(left, precedence),
                TokenKind.AtQuestion or TokenKind.AtGreater or TokenKind.LessAt => ParseJsonPredicate(left, precedence),
                _ => ParseBinary(left, precedence),
            };
        }
    }
    private Expression ParseBinary(Expression left, int precedence)
    {
        var op = Current.Kind switch
        {
            TokenKind.Plus => BinaryOperator.Add,
            TokenKind.Minus => BinaryOperator.Subtract,
            TokenKind.Star => BinaryOperator.Multiply,
            TokenKind.Slash => BinaryOperator.Divide,
            TokenKind.Percent => BinaryOperator.Modulo,
            TokenKind.Ampersand => BinaryOperator.BitwiseAnd,
            TokenKind.Pipe => BinaryOperator.BitwiseOr,
            TokenKind.Caret => BinaryOperator.BitwiseXor,
            TokenKind.Equal => BinaryOperator.Equal,
            TokenKind.NotEqual => BinaryOperator.NotEqual,
            TokenKind.Less => BinaryOperator.Less,
            TokenKind.LessOrEqual => BinaryOperator.LessOrEqual,
            TokenKind.Greater => BinaryOperator.Greater,
            TokenKind.GreaterOrEqual => BinaryOperator.GreaterOrEqual,
            TokenKind.And => BinaryOperator.And,
            _ => BinaryOperator.Or,
        };
        Advance();
        // ANY and SOME are the same operator; SOME (the standard spelling) is
        // accepted here and recorded as ANY, which is what it always meant.
        if (Current.Kind is TokenKind.All or TokenKind.Any or TokenKind.Some
            && PeekKind(1) == TokenKind.LeftParen)
        {
            var quantifier = Current.Kind == TokenKind.All ? Quantifier.All : Quantifier.Any;
            Advance();
            Expect(TokenKind.LeftParen);
            var query = ParseQueryExpression();
            // ORDER BY, OFFSET and FETCH inside the subquery are accepted and discarded.
            ParseOrderByOffsetFetch(out _, out _, out _);
            Expect(TokenKind.RightParen);
            return new QuantifiedComparisonExpression(left.Span.To(Previous.Span), left, op, quantifier, query);
        }
        // The right operand is parsed one level tighter, so operators of equal precedence group to
        // the left: a - b - c becomes (a - b) - c.
        var right = ParseExpression(precedence + 1);
        return new BinaryExpression(left.Span.To(right.Span), op, left, right);
    }
    private Expression ParseJsonAccess(Expression source, int precedence)
    {
        // ArrowText selects the value mode and Arrow the JSON mode.
        var mode = Current.Kind == TokenKind.ArrowText ? JsonAccessMode.Scalar : JsonAccessMode.Json;
        Advance();
        // The path is parsed one level tighter, so a chain of accesses groups to the left, each
        // applied to the result of the one before.
        var path = ParseExpression(precedence + 1);
        return new JsonAccessExpression(source.Span.To(path.Span), source, path, mode);
    }
    private Expression ParseJsonPredicate(Expression left, int precedence)
    {
        var predicate = Current.Kind switch
        {
            TokenKind.AtQuestion => JsonPredicate.PathExists,
            TokenKind.AtGreater => JsonPredicate.Contains,
            _ => JsonPredicate.ContainedBy
        };
        Advance();
        var right = ParseExpression(precedence + 1);
        return new JsonPredicateExpression(left.Span.To(right.Span), predicate, left, right);
    }
    private Expression ParseCollate(Expression operand)
    {
        Advance();
        var collation = ParseNamePart();
        return new CollateExpression(operand.Span.To(Previous.Span), operand, collation);
    }
    // IS [NOT] NULL
    private Expression ParseIsPredicate(Expression operand)
    {
        Advance();
        // IS NOT sets the flag, and only NULL may follow.
        var isNegated = Match(TokenKind.Not);
        Expect(TokenKind.Null);
        return new IsNullExpression(operand.Span.To(Previous.Span), operand, isNegated);
    }
    // operand [NOT] BETWEEN low AND high | [NOT] LIKE pattern | [NOT] IN (list)
    private Expression ParsePostfixPredicate(Expression operand, bool isNegated)
    {
        switch (Current.Kind)
        {
            case TokenKind.Between:
                {
                    Advance();
                    // Tighter than AND, so the bounds never swallow the connective.
                    var low = ParseExpression(3);
                    Expect(TokenKind.And);
                    var high = ParseExpression(3);
                    return new BetweenExpression(operand.Span.To(high.Span), operand, low, high, isNegated);
                }
            case TokenKind.Like:
                {
                    Advance();
                    // Tight enough to stop at ESCAPE, which is the clause's own keyword.
                    var pattern = ParseExpression(5);
                    Expression? escape = Match(TokenKind.Escape)
                        ? ParseExpression(5)
                        : null;
                    return new LikeExpression(operand.Span.To(Previous.Span), operand, pattern, escape, isNegated);
                }
            default:
                {
                    // Reached only with IN, since the caller dispatches here on BETWEEN, IN and
                    // LIKE alone.
                    Expect(TokenKind.In);
                    Expect(TokenKind.LeftParen);
                    // Only a SELECT right after the parenthesis makes a subquery. IN ((SELECT …))
                    // is instead a value list whose single entry is a scalar subquery.
                    if (Current.Kind == TokenKind.Select)
                    {
                        var query = ParseQueryExpression();
                        ParseOrderByOffsetFetch(out _, out _, out _);
                        Expect(TokenKind.RightParen);
                        return new InExpression(operand.Span.To(Previous.Span), operand, null, query, isNegated);
                    }
                    var values = new List<Expression>();
                    do
                    {
                        values.Add(ParseExpression(0));
                    }
                    while (Match(TokenKind.Comma));
                    Expect(TokenKind.RightParen);
                    return new InExpression(operand.Span.To(Previous.Span), operand, values, null, isNegated);
                }
        }
    }
    private Expression ParseUnary()
    {
        var start = Current.Span;
        if (Current.Kind == TokenKind.Not)
        {
            Advance();
            // The operand parses at comparison precedence, leaving a chained
            // predicate to the infix loop that owns every boolean ladder.
            var notOperand = ParseExpression(4);
            // NOT NOT EXISTS (…) flips the flag twice. The inner NOT yields a negated EXISTS, and
            // the outer one clears the flag again, leaving a plain EXISTS node.
            if (notOperand is ExistsExpression existsOperand)
            {
                // NOT EXISTS (…) negates the EXISTS node itself rather than
                // wrapping it.
                return existsOperand with
                {
                    Span = start.To(notOperand.Span),
                    IsNegated = !existsOperand.IsNegated
                };
            }
            return new UnaryExpression(start.To(notOperand.Span), UnaryOperator.Not, notOperand);
        }
        if (Current.Kind is TokenKind.Minus or TokenKind.Plus or TokenKind.Tilde)
        {
            var op = Current.Kind switch
            {
                TokenKind.Minus => UnaryOperator.Negate,
                TokenKind.Plus => UnaryOperator.Identity,
                _ => UnaryOperator.BitwiseNot,
            };
            Advance();
            // A sign is kept as a unary node over its operand: -5 is Negate applied to the literal
            // 5, not a negative literal.
            var operand = ParseExpression(7);
            return new UnaryExpression(start.To(operand.Span), op, operand);
        }
        return ParsePrimary();
    }
    private Expression ParsePrimary()
    {
        var token = Current;
        var start = token.Span;
        switch (token.Kind)
        {
            case TokenKind.IntegerLiteral:
            case TokenKind.DecimalLiteral:
            case TokenKind.FloatLiteral:
            case TokenKind.StringLiteral:
            case TokenKind.BinaryLiteral:
                Advance();
                return new LiteralExpression(start, token.Value);
            case TokenKind.Null:
                Advance();
                return new LiteralExpression(start, ElvitiaValue.Null);
            case TokenKind.True:
                Advance();
                return new LiteralExpression(start, ElvitiaValue.True);
            case TokenKind.False:
                Advance();
                return new LiteralExpression(start, ElvitiaValue.False);
            case TokenKind.Variable:
                Advance();
                return new ParameterExpression(start, token.Text);
            case TokenKind.Star:
                Advance();
                return new StarExpression(start, null);
            case TokenKind.Case:
                return ParseCase();
            case TokenKind.Cast:
            case TokenKind.TryCast:
                return ParseCast();
            // NEXT VALUE FOR is recognised by its spelling, so NEXT stays usable
            // as an ordinary name elsewhere.
            case TokenKind.Identifier when MatchContextualPeek("NEXT"):
                Advance();
                ExpectContextual("VALUE");
                Expect(TokenKind.For);
                var sequence = ParseObjectName();
                // endToken is declared in this case and assigned again in the later ones. A switch
                // body is one scope, so those cases cannot redeclare it.
                var endToken = Previous;
                return new NextValueForExpression(start.To(endToken.Span), sequence);
            case TokenKind.Exists:
                // A bare EXISTS (…); a leading NOT is folded in by ParseUnary.
                Advance();
                Expect(TokenKind.LeftParen);
                var existsQuery = ParseQueryExpression();
                ParseOrderByOffsetFetch(out _, out _, out _);
                Expect(TokenKind.RightParen);
                endToken = Previous;
                return new ExistsExpression(start.To(endToken.Span), existsQuery, false);
            case TokenKind.Left or TokenKind.Right when PeekKind(1) == TokenKind.LeftParen:
                // LEFT and RIGHT are the string functions of the same name, so
                // their following parenthesis is what settles which of the
                // join keywords they are here.
                Advance();
                return ParseFunctionCall(
                    new ObjectName(start, new[] { new NamePart(token.Kind == TokenKind.Left ? "LEFT" : "RIGHT", false) }),
                    start);
            case TokenKind.LeftParen:
                Advance();
                // Only a SELECT directly after the parenthesis makes a scalar subquery, which
                // keeps its own ORDER BY, OFFSET and FETCH.
                if (Current.Kind == TokenKind.Select)
                {
                    var query = ParseQueryExpression();
                    ParseOrderByOffsetFetch(out var orderBy, out var offset, out var fetch);
                    Expect(TokenKind.RightParen);
                    endToken = Previous;
                    return new ScalarSubqueryExpression(start.To(endToken.Span), query, orderBy, offset, fetch);
                }
                // Any other parenthesised expression keeps its parentheses as a node.
                var inner = ParseExpression(0);
                Expect(TokenKind.RightParen);
                endToken = Previous;
                return new ParenthesizedExpression(start.To(endToken.Span), inner);
            // This case sees OVER only where an operand is expected. An OVER after a call is read
            // by ParseFunctionCall instead.
            case TokenKind.Over:
                throw Unsupported("window functions (OVER)");
            default:
                if (TokenKindInfo.IsName(token.Kind))
                {
                    var name = ParseObjectName();
                    if (Current.Kind == TokenKind.LeftParen)
                        return ParseFunctionCall(name, start);
                    // x.* widens one source rather than every source in scope.
                    if (Current.Kind == TokenKind.Dot && PeekKind(1) == TokenKind.Star)
                    {
                        Advance();
                        Advance();
                        endToken = Previous;
                        return new StarExpression(start.To(endToken.Span), name);
                    }
                    return new ColumnReference(name.Span, name);
                }
                throw Error(SqlErrorCode.ExpectedExpression, token.Span, $"expected an expression but found {token.Describe(_source)}");
        }
    }
    private Expression ParseCase()
    {
        var start = Current.Span;
        Expect(TokenKind.Case);
        // Simple CASE carries its operand here; the searched form leaves this
        // null and puts a full condition on each WHEN instead.
        Expression? operand = Current.Kind == TokenKind.When ? null : ParseExpression(0);
        var arms = new List<CaseArm>();
        while (Current.Kind == TokenKind.When)
        {
            var armStart = Current.Span;
            Advance();
            var when = ParseExpression(0);
            Expect(TokenKind.Then);
            var then = ParseExpression(0);
            arms.Add(new CaseArm(armStart.To(Previous.Span), when, then));
        }
        if (arms.Count == 0)
            throw Error(SqlErrorCode.CaseNeedsWhen, Current.Span, "a CASE expression needs at least one WHEN");
        var elseResult = Match(TokenKind.Else) ? ParseExpression(0) : null;
        Expect(TokenKind.End);
        var end = Previous;
        return new CaseExpression(start.To(end.Span), operand, arms, elseResult);
    }
    private Expression ParseCast()
    {
        var start = Current.Span;
        // CAST and TRY_CAST share the call shape; the kind named decides whether
        // an unreadable value raises or becomes NULL.
        var isTry = Current.Kind == TokenKind.TryCast;
        Advance();
        Expect(TokenKind.LeftParen);
        var operand = ParseExpression(0);
        Expect(TokenKind.As);
        // The target is a full type reference, so CAST(x AS DECIMAL(10, 2)) keeps its arguments.
        var type = ParseDataType();
        Expect(TokenKind.RightParen);
        var end = Previous;
        return new CastExpression(start.To(end.Span), operand, type, isTry);
    }
    private DataTypeReference ParseDataType()
    {
        var start = Current.Span;
        var name = ParseObjectName();
        var arguments = new List<int>();
        // The argument list is empty when the type has no parentheses, as with INT. DECIMAL(10, 2)
        // gives [10, 2].
        if (Match(TokenKind.LeftParen))
        {
            do
            {
                if (MatchContextual("MAX"))
                {
                    // NVARCHAR(MAX) reaches this layer the same way VARCHAR does:
                    // as an unbounded limit, not a specific one.
                    arguments.Add(-1);
                    continue;
                }
                var argument = Current;
                if (argument.Kind != TokenKind.IntegerLiteral)
                    throw Error(SqlErrorCode.ExpectedToken, argument.Span, $"a type argument must be a whole number or MAX, but found {argument.Describe(_source)}");
                Advance();
                // checked makes an argument outside the int range throw OverflowException instead
                // of wrapping. Without it, VARCHAR(4294967297) would become a length of 1.
                checked
                {
                    arguments.Add((int)argument.Value.AsInt64);
                }
            }
            while (Match(TokenKind.Comma));
            Expect(TokenKind.RightParen);
        }
        return new DataTypeReference(start.To(Previous.Span), name, arguments);
    }
    // DATEPART and DATEADD take a bare datepart word as their first argument,
    // so an unqualified call to either is read apart from an ordinary call;
    // every form may still carry an OVER tail.
    private Expression ParseFunctionCall(ObjectName name, SourceSpan start)
    {
        Expect(TokenKind.LeftParen);
        // Only an unqualified name takes the datepart path. A schema-qualified DATEPART is parsed
        // as an ordinary call.
        if (name.Schema is null)
        {
            var spelled = name.Name.Value;
            if (spelled.Equals("DATEPART", StringComparison.OrdinalIgnoreCase))
                return ParseDatePartStyleCall(name, start, 1, "DATEPART");
            if (spelled.Equals("DATEADD", StringComparison.OrdinalIgnoreCase))
                return ParseDatePartStyleCall(name, start, 2, "DATEADD");
        }
        // DISTINCT right after the parenthesis is the aggregate's DISTINCT, as in COUNT(DISTINCT
        // x).
        var distinct = Match(TokenKind.Distinct);
        var arguments = new List<Expression>();
        // An empty argument list is allowed. COUNT(*) arrives as a single StarExpression argument
        // built by ParsePrimary.
        if (Current.Kind != TokenKind.RightParen)
        {
            do
            {
                arguments.Add(ParseExpression(0));
            }
            while (Match(TokenKind.Comma));
        }
        Expect(TokenKind.RightParen);
        var call = new FunctionCallExpression(start.To(Previous.Span), name, arguments, distinct);
        // An OVER right after the closing parenthesis turns the call into a window function.
        return Current.Kind == TokenKind.Over ? ParseOver(call, start) : call;
    }
    // The datepart is a word — year, month, day … — rather than a column, so it
    // is taken as a string constant; the remaining arguments are expressions.
    private Expression ParseDatePartStyleCall(ObjectName name, SourceSpan start, int remainingArgs, string functionSpelling)
    {
        var partStart = Current.Span;
        string part;
        if (Current.Kind is TokenKind.Identifier or TokenKind.QuotedIdentifier || TokenKindInfo.IsName(Current.Kind))
        {
            part = Current.Text;
            Advance();
        }
        else if (Current.IsKeyword)
        {
            // A datepart that lexes as a keyword is stored as the text SqlKeywords gives for that
            // keyword kind.
            part = SqlKeywords.Text(Current.Kind);
            Advance();
        }
        else if (Current.Kind == TokenKind.StringLiteral)
        {
            part = Current.Text;
            Advance();
        }
        else
        {
            throw Error(SqlErrorCode.ExpectedToken, Current.Span,
                functionSpelling + " expects a datepart name as its first argument (year, month, day, hour, …)");
        }
        // The datepart becomes the first argument: a string constant spanning only its own token.
        var arguments = new List<Expression>(1 + remainingArgs)
        {
            new LiteralExpression(partStart, ElvitiaValue.FromString(part))
        };
        // The count is exact, since each remaining argument needs its own comma. DATEADD(day, 1)
        // therefore fails at the closing parenthesis, where a comma was expected.
        for (var i = 0; i < remainingArgs; i++)
        {
            Expect(TokenKind.Comma);
            arguments.Add(ParseExpression(0));
        }
        Expect(TokenKind.RightParen);
        var call = new FunctionCallExpression(start.To(Previous.Span), name, arguments, false);
        return Current.Kind == TokenKind.Over ? ParseOver(call, start) : call;
    }
    private Expression ParseOver(FunctionCallExpression call, SourceSpan start)
    {
        // The window spec spans from OVER, while the whole expression spans from the call's start.
        var overStart = Current.Span;
        Expect(TokenKind.Over);
        Expect(TokenKind.LeftParen);
        var partition = new List<Expression>();
        var order = new List<OrderByItem>();
        // PARTITION is matched by spelling, so it stays usable as an ordinary name.
        if (TokenKindInfo.IsName(Current.Kind) && string.Equals(Current.Text, "PARTITION", StringComparison.OrdinalIgnoreCase))
        {
            Advance();
            Expect(TokenKind.By);
            do
            {
                partition.Add(ParseExpression(0));
            }
            while (Match(TokenKind.Comma));
        }
        if (Match(TokenKind.Order))
        {
            Expect(TokenKind.By);
            do
            {
                var itemStart = Current.Span;
                var expression = ParseExpression(0);
                var direction = SortDirection.Ascending;
                if (Match(TokenKind.Desc))
                    direction = SortDirection.Descending;
                else
                    Match(TokenKind.Asc);
                order.Add(new OrderByItem(itemStart.To(Previous.Span), expression, direction));
            }
            while (Match(TokenKind.Comma));
        }
        WindowFrame? frame = null;
        // ROWS and RANGE are matched by spelling on name tokens. Without either word the frame
        // stays null.
        if (TokenKindInfo.IsName(Current.Kind) && (string.Equals(Current.Text, "ROWS", StringComparison.OrdinalIgnoreCase) || string.Equals(Current.Text, "RANGE", StringComparison.OrdinalIgnoreCase)))
            frame = ParseWindowFrame();
        Expect(TokenKind.RightParen);
        var spec = new WindowSpec(overStart.To(Previous.Span), partition, order, frame);
        return new WindowFunctionExpression(start.To(Previous.Span), call, spec);
    }
    private WindowFrame ParseWindowFrame()
    {
        var start = Current.Span;
        var mode = string.Equals(Current.Text, "RANGE", StringComparison.OrdinalIgnoreCase) ? WindowFrameMode.Range : WindowFrameMode.Rows;
        Advance();
        // start_ carries a trailing underscore because start already holds the frame's span.
        WindowFrameBound start_, end;
        if (Match(TokenKind.Between))
        {
            start_ = ParseWindowFrameBound();
            Expect(TokenKind.And);
            end = ParseWindowFrameBound();
        }
        else
        {
            // A single bound is the frame's start, and CURRENT ROW its end: ROWS 2 PRECEDING means
            // ROWS BETWEEN 2 PRECEDING AND CURRENT ROW. The implied end has no token of its own,
            // so it takes the span of the last token read.
            start_ = ParseWindowFrameBound();
            end = new WindowFrameBound(Previous.Span, WindowFrameBoundKind.CurrentRow, null);
        }
        return new WindowFrame(start.To(Previous.Span), mode, start_, end);
    }
    private WindowFrameBound ParseWindowFrameBound()
    {
        var start = Current.Span;
        if (MatchContextual("UNBOUNDED"))
        {
            if (MatchContextual("PRECEDING")) return new WindowFrameBound(start.To(Previous.Span), WindowFrameBoundKind.UnboundedPreceding, null);
            if (MatchContextual("FOLLOWING")) return new WindowFrameBound(start.To(Previous.Span), WindowFrameBoundKind.UnboundedFollowing, null);
            throw Error(SqlErrorCode.ExpectedToken, Current.Span, "UNBOUNDED is followed by PRECEDING or FOLLOWING");
        }
        if (MatchContextual("CURRENT"))
        {
            ExpectContextual("ROW");
            return new WindowFrameBound(start.To(Previous.Span), WindowFrameBoundKind.CurrentRow, null);
        }
        // A numeric bound is an expression followed by PRECEDING or FOLLOWING.
        var offset = ParseExpression(0);
        if (MatchContextual("PRECEDING")) return new WindowFrameBound(start.To(Previous.Span), WindowFrameBoundKind.Preceding, offset);
        if (MatchContextual("FOLLOWING")) return new WindowFrameBound(start.To(Previous.Span), WindowFrameBoundKind.Following, offset);
        throw Error(SqlErrorCode.ExpectedToken, Current.Span, "a frame bound is UNBOUNDED PRECEDING/FOLLOWING, CURRENT ROW, or n PRECEDING/FOLLOWING");
    }
    // A possibly dotted name: one part, then a further part after each dot that
    // is followed by a name.
    private ObjectName ParseObjectName()
    {
        var start = Current.Span;
        var parts = new List<NamePart> { ParseNamePart() };
        // A dot followed by anything other than a name ends the name and is left unconsumed.
        while (Current.Kind == TokenKind.Dot && TokenKindInfo.IsName(PeekKind(1)))
        {
            Advance();
            parts.Add(ParseNamePart());
        }
        return new ObjectName(start.To(Previous.Span), parts);
    }
    // A name may be any identifier or non-reserved keyword.  A keyword that is
    // reserved is rejected with a hint about quoting it.
    private NamePart ParseNamePart()
    {
        var token = Current;
        if (!TokenKindInfo.IsName(token.Kind))
        {
            if (token.IsKeyword)
                throw Error(SqlErrorCode.ExpectedName, token.Span,
                    $"{token.Describe(_source)} is a reserved word — write it as [{token.Span.In(_source)}] to use it as a name");
            throw Error(SqlErrorCode.ExpectedName, token.Span,
                $"expected a name but found {token.Describe(_source)}");
        }
        Advance();
        // The spelling is stored as written; how it resolves is the binder's
        // decision.
        return new NamePart(token.Text, token.Kind == TokenKind.QuotedIdentifier);
    }
    // A result column may be renamed with or without AS.  A bare identifier that
    // is actually a keyword (e.g. "SELECT a FROM t") must not be swallowed as an
    // alias, so any keyword-kind identifier is left as a real clause.
    private NamePart? TryParseAlias()
    {
        if (Match(TokenKind.As))
            return ParseNamePart();
        // PIVOT and UNPIVOT are contextual rather than reserved, so the same
        // spelling must stop the implicit-alias grammar that would otherwise
        // swallow PIVOT as the table's alias: fact UNPIVOT (…) reads fact as
        // the source and UNPIVOT as the clause, never fact alias UNPIVOT.
        if (TokenKindInfo.IsName(Current.Kind)
            && (string.Equals(Current.Text, "PIVOT", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Current.Text, "UNPIVOT", StringComparison.OrdinalIgnoreCase)))
            return null;
        // Any name token after the expression is taken as an alias, so SELECT a b renames a to b.
        return TokenKindInfo.IsName(Current.Kind) ? ParseNamePart() : null;
    }
    // (a, b, …) after a source or a view's name renames its columns.
    private List<NamePart>? TryParseColumnAliasList()
    {
        // The token after the parenthesis must be a name, so a parenthesis that starts something
        // else is left alone.
        if (Current.Kind != TokenKind.LeftParen || !TokenKindInfo.IsName(PeekKind(1)))
            return null;
        Advance();
        var aliases = new List<NamePart>();
        do
        {
            aliases.Add(ParseNamePart());
        }
        while (Match(TokenKind.Comma));
        Expect(TokenKind.RightParen);
        return aliases;
    }
    private Token Current => _tokens[_index];
    /// <summary>
    /// At the first token this returns that token itself rather than reading before the array, so a
    /// span built from Previous before anything was consumed is still valid.
    /// </summary>
    private Token Previous => _tokens[_index > 0 ? _index - 1 : 0];
    private TokenKind PeekKind(int offset)
    {
        var position = _index + offset;
        // Looking past the end reads as EndOfFile, so lookahead near the end of the input never
        // indexes out of range.
        return position < _tokens.Length ? _tokens[position].Kind : TokenKind.EndOfFile;
    }
    /// <summary>
    /// EndOfFile is sticky: advancing on it leaves the index there. The index therefore never
    /// passes the last token, and Current stays in range as long as the token list ends with
    /// EndOfFile. Every loop here that stops at EndOfFile depends on that.
    /// </summary>
    private void Advance()
    {
        if (_tokens[_index].Kind != TokenKind.EndOfFile)
            _index++;
    }
    private bool Match(TokenKind kind)
    {
        if (Current.Kind != kind)
            return false;
        Advance();
        return true;
    }
    // Matches a contextual keyword: a word the grammar only attaches meaning to
    // where it would otherwise have to be a reserved name. It is matched as an
    // identifier and case-insensitively, so it can never capture a column that
    // legitimately happens to be called the same thing.
    private bool MatchContextual(string word)
    {
        // The spelling is taken from the source span, and only an Identifier token qualifies. A
        // bracketed or quoted spelling such as [NEXT] is a QuotedIdentifier, so it never takes the
        // contextual meaning and stays an ordinary name.
        if (Current.Kind != TokenKind.Identifier
            || !SqlKeywords.AsciiIgnoreCaseComparer.Instance.Equals(Current.Span.In(_source), word))
            return false;
        Advance();
        return true;
    }
    private void Expect(TokenKind kind)
    {
        if (Current.Kind == kind)
        {
            Advance();
            return;
        }
        throw Error(SqlErrorCode.ExpectedToken, Current.Span, $"expected {TokenKindInfo.Describe(kind)} but found {Current.Describe(_source)}");
    }
    /// <summary>
    /// Records the diagnostic first and returns the abort for the caller to throw, so every abort
    /// leaves a diagnostic behind. Parse relies on that: any diagnostic at all makes it throw, even
    /// when a script tree was built.
    /// </summary>
    private ParseAbort Error(SqlErrorCode code, SourceSpan span, string message)
    {
        _diagnostics.Add(new SqlDiagnostic(code, span, message));
        return new ParseAbort();
    }
    private ParseAbort Unsupported(string feature) => Error(
        SqlErrorCode.UnsupportedSyntax,
        Current.Span,
        $"{feature} is recognised but not implemented yet");
    /// <summary>
    /// Skips to the end of the broken statement. A semicolon is consumed and ends the skip, while a
    /// statement-start keyword is left in place for the next statement. EndOfFile also stops it, so
    /// a broken statement with no boundary after it consumes the rest of the input.
    /// </summary>
    private void Resynchronise()
    {
        while (Current.Kind != TokenKind.EndOfFile)
        {
            if (Match(TokenKind.Semicolon))
                return;
            switch (Current.Kind)
            {
                case TokenKind.Alter:
                case TokenKind.Begin:
                case TokenKind.Commit:
                case TokenKind.Create:
                case TokenKind.Delete:
                case TokenKind.Deny:
                case TokenKind.Drop:
                case TokenKind.Grant:
                case TokenKind.Insert:
                case TokenKind.Revoke:
                case TokenKind.Rollback:
                case TokenKind.Select:
                case TokenKind.Update:
                    return;
            }
            Advance();
        }
    }
    // --- DDL ---
    private Statement ParseCreate()
    {
        var start = Current.Span;
        Expect(TokenKind.Create);
        switch (Current.Kind)
        {
            case TokenKind.Collection:
            case TokenKind.Table:
                return ParseCreateTable(start);
            case TokenKind.View:
                return ParseCreateView(start);
        }
        // SCHEMA is contextual. It is tested only after the keyword kinds in the switch above have
        // failed to match.
        if (MatchContextualPeek("SCHEMA"))
            return ParseCreateSchema(start);
        switch (Current.Kind)
        {
            case TokenKind.Index:
            case TokenKind.Unique:
                // Match(Unique) runs as an argument, before ParseCreateIndex is entered. It
                // consumes UNIQUE so that INDEX is the next token, and with a bare INDEX it
                // returns false.
                return ParseCreateIndex(start, Match(TokenKind.Unique));
            case TokenKind.Restore:
                {
                    Advance();
                    Expect(TokenKind.Point);
                    // The restore point's name is an expression, as in RESTORE TABLE.
                    var name = ParseExpression(0);
                    return new CreateRestorePointStatement(start.To(Previous.Span), name);
                }
            case TokenKind.Function:
                return ParseCreateFunction(start);
            case TokenKind.Procedure:
                return ParseCreateProcedure(start);
        }
        if (MatchContextualPeek("SEQUENCE"))
            return ParseCreateSequence(start);
        throw Error(SqlErrorCode.UnexpectedToken, Current.Span, $"CREATE what? found {Current.Describe(_source)}");
    }
    // CREATE FUNCTION name (parameters) RETURNS <type> AS BEGIN … RETURN expr … END
    private CreateFunctionStatement ParseCreateFunction(SourceSpan start)
    {
        Expect(TokenKind.Function);
        var name = ParseObjectName();
        var parameters = ParseRoutineParameters(requireParens: true);
        Expect(TokenKind.Returns);
        // RETURNS @result TABLE (col type, …) AS BEGIN … END — a multi-statement
        // TVF. The named return variable is stored separately, not as a column;
        // scalar and TABLE AS RETURN keep theirs unchanged.
        if (Current.Kind == TokenKind.Variable)
        {
            var returnVariable = Current.Text;
            Advance();
            Expect(TokenKind.Table);
            Expect(TokenKind.LeftParen);
            var returnColumns = new List<TableVariableColumn>();
            do
            {
                var columnStart = Current.Span;
                var columnName = ParseNamePart();
                var columnType = ParseDataType();
                returnColumns.Add(
                    new TableVariableColumn(columnStart.To(Previous.Span), columnName, columnType));
            }
            while (Match(TokenKind.Comma));
            Expect(TokenKind.RightParen);
            if (returnColumns.Count == 0)
                throw Error(SqlErrorCode.UnexpectedToken, Previous.Span,
                    "a return table needs at least one column");
            Expect(TokenKind.As);
            var body = ParseMultiStatementTvfBody(returnVariable);
            return new CreateFunctionStatement(
                start.To(Previous.Span), name, parameters, null, body, null,
                returnVariable, returnColumns);
        }
        // An inline table-valued function is recognised before the scalar form:
        // after RETURNS, TABLE is read here and a type there. The grammar allows
        // only `RETURN <query>`, so the body keeps no statement list.
        if (Match(TokenKind.Table))
        {
            Expect(TokenKind.As);
            Expect(TokenKind.Return);
            // RETURN (query) — the parentheses are the conventional form.
            var wrapped = Match(TokenKind.LeftParen);
            var query = ParseQueryExpression();
            if (wrapped)
                Expect(TokenKind.RightParen);
            // The inline form has an empty statement list and carries its query separately.
            return new CreateFunctionStatement(start.To(Previous.Span), name, parameters, null, Array.Empty<Statement>(), query, null, null);
        }
        var returnType = ParseDataType();
        Expect(TokenKind.As);
        var scalarBody = ParseFunctionBody();
        return new CreateFunctionStatement(start.To(Previous.Span), name, parameters, returnType, scalarBody, null, null, null);
    }
    // A multi-statement TVF body is the same BEGIN … END block a scalar function's
    // body uses, tightened to the subset that may run while filling the return
    // table: DECLARE, SET, IF, WHILE, BREAK, CONTINUE, RETURN, and INSERT into
    // the return table. Everything else belongs in a procedure.
    private IReadOnlyList<Statement> ParseMultiStatementTvfBody(string returnTableVariable)
    {
        if (Current.Kind != TokenKind.Begin || NextIsTransactionKeyword())
        {
            throw Error(SqlErrorCode.ExpectedToken, Current.Span,
                "a multi-statement table-valued function body is written as BEGIN … END");
        }
        Advance();
        var statements = new List<Statement>();
        while (Current.Kind != TokenKind.End && Current.Kind != TokenKind.EndOfFile)
        {
            if (Match(TokenKind.Semicolon))
                continue;
            // Each statement is parsed in full before it is checked, so the diagnostic spans the
            // whole offending statement.
            var statement = ParseStatementBody();
            if (!IsAllowedInMultiStatementTvfBody(statement, returnTableVariable))
            {
                throw Error(SqlErrorCode.UnsupportedSyntax, statement.Span,
                    "a multi-statement TVF body may only contain DECLARE, SET, IF, WHILE, BREAK, CONTINUE, RETURN, and INSERT INTO "
                    + returnTableVariable + " — "
                    + statement.GetType().Name.Replace("Statement", "", StringComparison.Ordinal)
                    + " is not allowed");
            }
            statements.Add(statement);
            Match(TokenKind.Semicolon);
        }
        Expect(TokenKind.End);
        if (statements.Count == 0)
            throw Error(SqlErrorCode.UnexpectedToken, Previous.Span,
                "a multi-statement TVF body cannot be empty");
        return statements;
    }
    // Only these statements are admitted, with IF and WHILE checked through
    // their bodies and INSERT only into the return table; the rest belong in a
    // procedure. RETURN is allowed here, where it stops a routine's own body
    // rather than a surrounding script.
    private static bool IsAllowedInMultiStatementTvfBody(Statement statement, string returnTableVariable)
    {
        switch (statement)
        {
            case DeclareStatement:
            case AssignmentStatement:
            case ReturnStatement:
            case BreakStatement:
            case ContinueStatement:
                return true;
            case IfStatement conditional:
                return conditional.Then.All(s => IsAllowedInMultiStatementTvfBody(s, returnTableVariable))
                    && (conditional.Else is null || conditional.Else.All(s => IsAllowedInMultiStatementTvfBody(s, returnTableVariable)));
            case WhileStatement loop:
                return loop.Body.All(s => IsAllowedInMultiStatementTvfBody(s, returnTableVariable));
            case InsertStatement insert:
                return IsReturnTableInsert(insert, returnTableVariable);
            default:
                return false;
        }
    }
    private static bool IsReturnTableInsert(InsertStatement insert, string returnTableVariable)
    {
        // An INSERT into the return table names it as a single-part target.
        return insert.Target.Parts.Count == 1
            && string.Equals(insert.Target.Name.Value, returnTableVariable, StringComparison.OrdinalIgnoreCase);
    }
    // CREATE PROCEDURE name (parameters) AS BEGIN … END
    //
    // The body is the same block a function uses, but with no tightening: any
    // statement may appear in it.
    private CreateProcedureStatement ParseCreateProcedure(SourceSpan start)
    {
        Expect(TokenKind.Procedure);
        var name = ParseObjectName();
        // A procedure's parameters may go without parentheses; the list then ends at AS.
        var parameters = ParseRoutineParameters(requireParens: false);
        Expect(TokenKind.As);
        var body = ParseProcedureBody();
        return new CreateProcedureStatement(start.To(Previous.Span), name, parameters, body);
    }
    // @name type [= default] [, …] — in parentheses for a function
    private IReadOnlyList<RoutineParameter> ParseRoutineParameters(bool requireParens)
    {
        var parenthesized = Match(TokenKind.LeftParen);
        if (requireParens && !parenthesized)
            throw Error(SqlErrorCode.ExpectedToken, Current.Span,
                $"a function's parameters are written in parentheses, but found {Current.Describe(_source)}");
        var parameters = new List<RoutineParameter>();
        // The list ends at the closing paren, at AS, or where RETURNS begins.
        if (Current.Kind != TokenKind.RightParen && Current.Kind != TokenKind.As && Current.Kind != TokenKind.Returns)
        {
            do
            {
                parameters.Add(ParseRoutineParameter());
            }
            while (Match(TokenKind.Comma));
        }
        if (parenthesized)
            Expect(TokenKind.RightParen);
        return parameters;
    }
    private RoutineParameter ParseRoutineParameter()
    {
        var start = Current.Span;
        if (Current.Kind != TokenKind.Variable)
            throw Error(SqlErrorCode.ExpectedToken, Current.Span,
                $"a parameter begins with @, as in @id, but found {Current.Describe(_source)}");
        var parameterName = Current.Text;
        Advance();
        // A parameter must carry a type, and a default follows =. DECLARE reads its variables here
        // too, so DECLARE @x INT = 1 stores 1 as the default.
        var type = ParseDataType();
        Expression? defaultValue = null;
        if (Match(TokenKind.Equal))
            defaultValue = ParseExpression(0);
        return new RoutineParameter(start.To(Previous.Span), parameterName, type, defaultValue);
    }
    // BEGIN statement [; statement …] END, or — for the body of a function with
    // a single statement — the statement bare. A function body may not itself
    // contain CREATE/DROP: letting it define names would give a function a side
    // effect on the catalog.
    //
    // A bare body is `RETURN expression`: the only statement that makes sense on
    // its own, and the form every single-expression function takes.
    private IReadOnlyList<Statement> ParseFunctionBody()
    {
        if (Current.Kind == TokenKind.Begin && !NextIsTransactionKeyword())
        {
            Advance();
            var body = new List<Statement>();
            while (Current.Kind != TokenKind.End && Current.Kind != TokenKind.EndOfFile)
            {
                if (Match(TokenKind.Semicolon))
                    continue;
                var statement = ParseStatementBody();
                if (!IsAllowedInFunctionBody(statement))
                {
                    throw Error(SqlErrorCode.UnsupportedSyntax, statement.Span,
                        "a function body may only contain DECLARE, SET, IF, WHILE, BREAK, CONTINUE and RETURN — "
                        + statement.GetType().Name.Replace("Statement", "", StringComparison.Ordinal) + " belongs in a procedure");
                }
                body.Add(statement);
                Match(TokenKind.Semicolon);
            }
            Expect(TokenKind.End);
            if (body.Count == 0)
                throw Error(SqlErrorCode.UnexpectedToken, Previous.Span,
                    "a function body cannot be empty — put at least RETURN between BEGIN and END");
            // ContainsReturn looks for a RETURN at any depth, so one inside a single IF branch or
            // a WHILE body satisfies it. It does not check that every path returns.
            if (!ContainsReturn(body))
                throw Error(SqlErrorCode.UnexpectedToken, Previous.Span,
                    "a function body must contain RETURN so a call has a value to produce");
            return body;
        }
        // BEGIN TRANSACTION as a function body is refused as unsupported rather than read as a
        // block or as RETURN.
        if (Current.Kind == TokenKind.Begin && NextIsTransactionKeyword())
            throw Unsupported("BEGIN TRANSACTION inside a function body");
        Expect(TokenKind.Return);
        var value = ParseExpression(0);
        return new[] { new ReturnStatement(Previous.Span, value) };
    }
    // DECLARE, SET, IF, WHILE, BREAK, CONTINUE, RETURN — the statements that
    // compute a scalar.
    private static bool IsAllowedInFunctionBody(Statement statement) => statement switch
    {
        DeclareStatement or AssignmentStatement or ReturnStatement
            or BreakStatement or ContinueStatement => true,
        IfStatement conditional =>
            conditional.Then.All(IsAllowedInFunctionBody)
            && (conditional.Else is null || conditional.Else.All(IsAllowedInFunctionBody)),
        WhileStatement loop => loop.Body.All(IsAllowedInFunctionBody),
        _ => false,
    };
    private static bool ContainsReturn(IEnumerable<Statement> statements)
    {
        foreach (var statement in statements)
        {
            switch (statement)
            {
                case ReturnStatement:
                    return true;
                // An IF or WHILE with no RETURN inside falls out of the switch, and the search
                // moves on to the next statement.
                case IfStatement conditional when ContainsReturn(conditional.Then)
                    || (conditional.Else is not null && ContainsReturn(conditional.Else)):
                    return true;
                case WhileStatement loop when ContainsReturn(loop.Body):
                    return true;
            }
        }
        return false;
    }
    private IReadOnlyList<Statement> ParseProcedureBody()
    {
        if (Current.Kind == TokenKind.Begin && !NextIsTransactionKeyword())
        {
            Advance();
            var parenthesized = new List<Statement>();
            while (Current.Kind != TokenKind.End && Current.Kind != TokenKind.EndOfFile)
            {
                if (Match(TokenKind.Semicolon))
                    continue;
                parenthesized.Add(ParseStatementBody());
                Match(TokenKind.Semicolon);
            }
            Expect(TokenKind.End);
            if (parenthesized.Count == 0)
                throw Error(SqlErrorCode.UnexpectedToken, Previous.Span,
                    "a procedure body cannot be empty — put at least one statement between BEGIN and END");
            return parenthesized;
        }
        // Without BEGIN … END the body is a single statement, which may be anything
        // ParseStatementBody accepts, including BEGIN TRANSACTION.
        return new[] { ParseStatementBody() };
    }
    // BEGIN TRANSACTION and BEGIN TRAN start a transaction rather than a block.
    private bool NextIsTransactionKeyword()
    {
        // PeekKind covers TRANSACTION. TRAN is a plain name token, so it is compared by spelling,
        // ignoring case.
        if (PeekKind(1) == TokenKind.Transaction)
            return true;
        var after = _index + 1;
        return after < _tokens.Length
            && TokenKindInfo.IsName(_tokens[after].Kind)
            && string.Equals(_tokens[after].Text, "TRAN", StringComparison.OrdinalIgnoreCase);
    }
    // CREATE [COLLECTION] TABLE name (elements)
    private CreateTableStatement ParseCreateTable(SourceSpan start)
    {
        // ParseCreate has already checked for COLLECTION or TABLE; only which of the two is
        // recorded here.
        var isCollection = Current.Kind == TokenKind.Collection;
        Advance();
        var name = ParseObjectName();
        Expect(TokenKind.LeftParen);
        var elements = new List<TableElement>();
        // At least one element is required.
        do
        {
            elements.Add(ParseTableElement());
        }
        while (Match(TokenKind.Comma));
        Expect(TokenKind.RightParen);
        // Options follow the closing parenthesis only when WITH is the next token.
        List<SqlOption>? options = Current.Kind == TokenKind.With ? ParseOptions() : null;
        return new CreateTableStatement(start.To(Previous.Span), name, isCollection, elements, options);
    }
    private TableElement ParseTableElement()
    {
        var start = Current.Span;
        // A document column has no type and no constraints, so it is recognised
        // before a column is treated as `name type ...` by default.
        if (Current.Kind == TokenKind.Document)
        {
            Advance();
            var name = ParseNamePart();
            return new DocumentColumnDefinition(start.To(Previous.Span), name);
        }
        // CONSTRAINT, CHECK, FOREIGN, PRIMARY or UNIQUE at the start of an element begins a table
        // constraint; anything else is a column.
        if (Current.Kind is TokenKind.Constraint or TokenKind.Check or TokenKind.Foreign or TokenKind.Primary or TokenKind.Unique)
            return ParseTableConstraint(start);
        return ParseColumnDefinition();
    }
    private TableConstraint ParseTableConstraint(SourceSpan start)
    {
        NamePart? name = null;
        // A name given by CONSTRAINT must be followed by one of the constraint kinds; anything
        // else fails at Expect(Unique).
        if (Match(TokenKind.Constraint))
            name = ParseNamePart();
        if (Match(TokenKind.Check))
        {
            Expect(TokenKind.LeftParen);
            var expression = ParseExpression(0);
            Expect(TokenKind.RightParen);
            return new TableConstraint(start.To(Previous.Span), name, ConstraintKind.Check, Array.Empty<IndexColumn>(), expression, null);
        }
        if (Match(TokenKind.Foreign))
        {
            Expect(TokenKind.Key);
            // Foreign key columns go through ParseIndexColumns, so they take the same
            // parenthesised form and accept ASC or DESC.
            var columns = ParseIndexColumns();
            var reference = ParseForeignKeyReference();
            return new TableConstraint(start.To(Previous.Span), name, ConstraintKind.ForeignKey, columns, null, reference);
        }
        ConstraintKind kind;
        if (Match(TokenKind.Primary))
        {
            Expect(TokenKind.Key);
            kind = ConstraintKind.PrimaryKey;
        }
        else
        {
            Expect(TokenKind.Unique);
            kind = ConstraintKind.Unique;
        }
        var indexColumns = ParseIndexColumns();
        return new TableConstraint(start.To(Previous.Span), name, kind, indexColumns, null, null);
    }
    private ForeignKeyReference ParseForeignKeyReference()
    {
        var start = Current.Span;
        Expect(TokenKind.References);
        var table = ParseObjectName();
        var columns = new List<NamePart>();
        // Referenced columns are optional; without them the list is empty.
        if (Match(TokenKind.LeftParen))
        {
            do
            {
                columns.Add(ParseNamePart());
            }
            while (Match(TokenKind.Comma));
            Expect(TokenKind.RightParen);
        }
        var action = ParseOnDelete();
        return new ForeignKeyReference(start.To(Previous.Span), table, columns, action);
    }
    // The clause is optional: the action defaults to NO ACTION, so a reference
    // that leaves it out behaves exactly as it did before actions existed.
    private ReferentialAction ParseOnDelete()
    {
        if (Current.Kind != TokenKind.On)
            return ReferentialAction.NoAction;
        Advance();
        Expect(TokenKind.Delete);
        if (MatchContextual("CASCADE"))
            return ReferentialAction.Cascade;
        if (MatchContextual("NO"))
        {
            // NO ACTION is also the spelling of the default, so it is accepted
            // here explicitly rather than left to fall through.
            MatchContextual("ACTION");
            return ReferentialAction.NoAction;
        }
        // After ON DELETE, only CASCADE, NO [ACTION], SET NULL and SET DEFAULT are read; any other
        // word fails at Expect(Set).
        Expect(TokenKind.Set);
        if (Match(TokenKind.Null))
            return ReferentialAction.SetNull;
        Expect(TokenKind.Default);
        return ReferentialAction.SetDefault;
    }
    private ColumnDefinition ParseColumnDefinition()
    {
        var start = Current.Span;
        var name = ParseNamePart();
        // The type is optional. When the next token already starts a constraint or ends the
        // column, the column has no declared type, as in a AS (b * 2).
        DataTypeReference? type = Current.Kind is TokenKind.RightParen or TokenKind.Comma
            or TokenKind.As or TokenKind.Collate or TokenKind.Check or TokenKind.Default or TokenKind.Not
            or TokenKind.Null or TokenKind.Primary or TokenKind.References or TokenKind.Unique
            ? null
            : ParseDataType();
        // isNullable stays null when neither NULL nor NOT NULL is written, so "not stated" is kept
        // distinct from "nullable".
        bool? isNullable = null;
        Expression? computedExpression = null;
        bool computedPersisted = false;
        Expression? defaultValue = null;
        bool isPrimaryKey = false;
        bool isUnique = false;
        NamePart? collation = null;
        Expression? check = null;
        ForeignKeyReference? reference = null;
        bool isIdentity = false;
        // Seed and increment are both 1 when IDENTITY has no pair, or is not written at all.
        long identitySeed = 1;
        long identityIncrement = 1;
        // Constraints may come in any order and may repeat. A later one overwrites an earlier one
        // of the same kind, so NULL NOT NULL leaves the column not nullable.
        while (true)
        {
            if (Match(TokenKind.Null))
                isNullable = true;
            else if (Current.Kind == TokenKind.Not && PeekKind(1) == TokenKind.Null)
            {
                // `NOT` is lexed as a general keyword, but also as the prefix
                // operator NOT. Look ahead so this remains a column constraint
                // here without making NOT unusable as an ordinary identifier.
                Advance();
                Advance();
                isNullable = false;
            }
            else if (Match(TokenKind.As))
            {
                computedExpression = ParseExpression(5);
                // PERSISTED is looked for only straight after a computed expression.
                computedPersisted = MatchContextual("PERSISTED");
            }
            else if (Match(TokenKind.Default))
            {
                defaultValue = ParseExpression(5);
            }
            else if (MatchContextual("IDENTITY"))
            {
                // IDENTITY [(seed, increment)] — both halves of the pair, or
                // neither, as in T-SQL.
                isIdentity = true;
                if (Match(TokenKind.LeftParen))
                {
                    identitySeed = ParseSignedIntegerLiteral();
                    Expect(TokenKind.Comma);
                    identityIncrement = ParseSignedIntegerLiteral();
                    Expect(TokenKind.RightParen);
                    if (identityIncrement == 0)
                        throw Error(SqlErrorCode.IdentityIncrementZero, Previous.Span, "IDENTITY increment cannot be 0");
                }
            }
            else if (Current.Kind == TokenKind.Primary && PeekKind(1) == TokenKind.Key)
            {
                Advance();
                Advance();
                isPrimaryKey = true;
            }
            else if (Match(TokenKind.Unique))
            {
                isUnique = true;
            }
            else if (Match(TokenKind.Collate))
            {
                collation = ParseNamePart();
            }
            else if (Match(TokenKind.Check))
            {
                Expect(TokenKind.LeftParen);
                check = ParseExpression(0);
                Expect(TokenKind.RightParen);
            }
            else if (Current.Kind == TokenKind.References)
            {
                reference = ParseForeignKeyReference();
            }
            else
            {
                break;
            }
        }
        return new ColumnDefinition(start.To(Previous.Span), name, type, isNullable, computedExpression, computedPersisted, defaultValue, isPrimaryKey, isUnique, collation, check, reference, isIdentity, identitySeed, identityIncrement);
    }
    // An IDENTITY(seed, increment) pair's two numbers, which may be negative
    // (IDENTITY(100,-1)); a plain ParseExpression would read `100, -1` as
    // subtracting across the comma.
    private long ParseSignedIntegerLiteral()
    {
        // Only a single leading minus is accepted; a plus sign is not.
        var negative = Match(TokenKind.Minus);
        if (Current.Kind != TokenKind.IntegerLiteral)
        {
            throw Error(SqlErrorCode.ExpectedExpression, Current.Span,
                "IDENTITY seed and increment must be integer literals");
        }
        var value = Current.Value.AsInt64;
        Advance();
        return negative ? checked(-value) : value;
    }
    // CREATE VIEW name [(columns)] AS query
    private CreateViewStatement ParseCreateView(SourceSpan start)
    {
        Expect(TokenKind.View);
        var name = ParseObjectName();
        var columns = TryParseColumnAliasList();
        Expect(TokenKind.As);
        // The view's query is a bare query expression, so ORDER BY and OFFSET are not read as part
        // of it.
        var query = ParseQueryExpression();
        return new CreateViewStatement(start.To(Previous.Span), name, columns, query);
    }
    // CREATE [UNIQUE] INDEX name ON target (column [ASC|DESC], …)
    private CreateIndexStatement ParseCreateIndex(SourceSpan start, bool isUnique)
    {
        Expect(TokenKind.Index);
        var name = ParseNamePart();
        Expect(TokenKind.On);
        var target = ParseObjectName();
        var columns = ParseIndexColumns();
        List<SqlOption>? options = Current.Kind == TokenKind.With ? ParseOptions() : null;
        return new CreateIndexStatement(start.To(Previous.Span), name, target, isUnique, columns, options);
    }
    private List<IndexColumn> ParseIndexColumns()
    {
        Expect(TokenKind.LeftParen);
        var columns = new List<IndexColumn>();
        do
        {
            var columnStart = Current.Span;
            // Index columns are plain names, not expressions.
            var column = ParseNamePart();
            var direction = SortDirection.Ascending;
            if (Match(TokenKind.Desc))
                direction = SortDirection.Descending;
            else
                Match(TokenKind.Asc);
            columns.Add(new IndexColumn(columnStart.To(Previous.Span), column, direction));
        }
        while (Match(TokenKind.Comma));
        Expect(TokenKind.RightParen);
        return columns;
    }
    // ALTER TABLE name ADD [COLUMN] column_defs | DROP CONSTRAINT [IF EXISTS] name
    // | DROP [COLUMN] name [, name …]
    private Statement ParseAlter()
    {
        var start = Current.Span;
        Expect(TokenKind.Alter);
        if (Current.Kind != TokenKind.Collection && Current.Kind != TokenKind.Table)
            throw Error(SqlErrorCode.UnexpectedToken, Current.Span, $"ALTER what? found {Current.Describe(_source)}");
        var isCollection = Current.Kind == TokenKind.Collection;
        Advance();
        var name = ParseObjectName();
        var actionStart = Current.Span;
        // After the table name comes ADD or else DROP; any other word fails at Expect(Drop).
        if (Match(TokenKind.Add))
        {
            // COLUMN is an optional contextual word, and several column definitions may follow one
            // ADD.
            _ = MatchContextual("COLUMN");
            var columns = new List<ColumnDefinition>();
            do
            {
                columns.Add(ParseColumnDefinition());
            }
            while (Match(TokenKind.Comma));
            return new AlterTableStatement(
                start.To(Previous.Span), name, isCollection, new AddColumnsAction(actionStart.To(Previous.Span), columns));
        }
        Expect(TokenKind.Drop);
        if (Match(TokenKind.Constraint))
        {
            var ifExists = false;
            // IF counts only when EXISTS follows it, and both tokens are then consumed.
            if (Current.Kind == TokenKind.If && PeekKind(1) == TokenKind.Exists)
            {
                Advance();
                Advance();
                ifExists = true;
            }
            var constraint = ParseNamePart();
            return new AlterTableStatement(
                start.To(Previous.Span),
                name,
                isCollection,
                new DropConstraintAction(actionStart.To(Previous.Span), constraint, ifExists));
        }
        _ = MatchContextual("COLUMN");
        var columnNames = new List<NamePart>();
        do
        {
            columnNames.Add(ParseNamePart());
        }
        while (Match(TokenKind.Comma));
        return new AlterTableStatement(
            start.To(Previous.Span), name, isCollection, new DropColumnsAction(actionStart.To(Previous.Span), columnNames));
    }
    // DROP {TABLE|COLLECTION|VIEW|INDEX|FUNCTION|PROCEDURE} [IF EXISTS] name, and
    // DROP SEQUENCE [IF EXISTS] name
    private DropStatement ParseDrop()
    {
        var start = Current.Span;
        Expect(TokenKind.Drop);
        ObjectKind kind;
        // SEQUENCE is contextual, so it is tested before the keyword kinds.
        if (MatchContextualPeek("SEQUENCE"))
        {
            Advance();
            kind = ObjectKind.Sequence;
        }
        else
        {
            // The throwing arm records its diagnostic before anything is consumed.
            kind = Current.Kind switch
            {
                TokenKind.Table => ObjectKind.Table,
                TokenKind.Collection => ObjectKind.Collection,
                TokenKind.View => ObjectKind.View,
                TokenKind.Index => ObjectKind.Index,
                TokenKind.Function => ObjectKind.Function,
                TokenKind.Procedure => ObjectKind.Procedure,
                _ => throw Error(SqlErrorCode.UnexpectedToken, Current.Span, $"DROP what? found {Current.Describe(_source)}"),
            };
            Advance();
        }
        var ifExists = false;
        if (Current.Kind == TokenKind.If && PeekKind(1) == TokenKind.Exists)
        {
            Advance();
            Advance();
            ifExists = true;
        }
        var name = ParseObjectName();
        // Only DROP INDEX reads ON table; for other kinds an ON is left unconsumed.
        var onTable = kind == ObjectKind.Index && Match(TokenKind.On) ? ParseObjectName() : null;
        return new DropStatement(start.To(Previous.Span), kind, name, onTable, ifExists);
    }
    // GRANT | REVOKE | DENY privilege [, privilege …] [ON [scope::]name] {TO|FROM} principal [, …]
    private PermissionStatement ParsePermission()
    {
        var start = Current.Span;
        var action = Current.Kind switch
        {
            TokenKind.Grant => PermissionAction.Grant,
            TokenKind.Revoke => PermissionAction.Revoke,
            _ => PermissionAction.Deny,
        };
        Advance();
        var privileges = new List<Privilege>();
        do
        {
            privileges.Add(ParsePrivilege());
        }
        while (Match(TokenKind.Comma));
        ObjectKind? scope = null;
        ObjectName? on = null;
        if (Match(TokenKind.On))
        {
            // `scope::name` names the scope kind explicitly (SQL Server's
            // separator); a bare name falls back to the target's own kind,
            // resolved in the binder.
            if (PeekKind(1) == TokenKind.ColonColon)
            {
                scope = ParseObjectKind();
                Expect(TokenKind.ColonColon);
            }
            on = ParseObjectName();
        }
        // TO and FROM are both accepted after any of the three actions.
        if (!Match(TokenKind.To))
            Expect(TokenKind.From);
        var principals = new List<NamePart>();
        do
        {
            principals.Add(ParseNamePart());
        }
        while (Match(TokenKind.Comma));
        return new PermissionStatement(start.To(Previous.Span), action, privileges, scope, on, principals);
    }
    private Privilege ParsePrivilege()
    {
        switch (Current.Kind)
        {
            case TokenKind.Select:
                Advance();
                return Privilege.Select;
            case TokenKind.Insert:
                Advance();
                return Privilege.Insert;
            case TokenKind.Update:
                Advance();
                return Privilege.Update;
            case TokenKind.Delete:
                Advance();
                return Privilege.Delete;
            case TokenKind.Execute:
                Advance();
                return Privilege.Execute;
            case TokenKind.All:
                Advance();
                return Privilege.All;
        }
        // READ, WRITE and ADMIN are contextual: matched as identifiers, so each
        // stops being a reserved name.
        if (MatchContextual("READ"))
            return Privilege.Read;
        if (MatchContextual("WRITE"))
            return Privilege.Write;
        if (MatchContextual("ADMIN"))
            return Privilege.Admin;
        // ALTER is a keyword token, so it is matched by kind after the contextual words.
        if (Match(TokenKind.Alter))
            return Privilege.Alter;
        throw Error(
            SqlErrorCode.UnexpectedToken,
            Current.Span,
            $"expected a privilege — READ, WRITE, ADMIN, SELECT, INSERT, UPDATE, DELETE, EXECUTE, ALTER or ALL — but found {Current.Describe(_source)}");
    }
    // CREATE SCHEMA [IF NOT EXISTS] <name>
    private CreateSchemaStatement ParseCreateSchema(SourceSpan start)
    {
        // ParseCreate checked SCHEMA without consuming it.
        Advance(); // SCHEMA
        var ifNotExists = false;
        // Once IF is read, NOT and EXISTS must both follow.
        if (Match(TokenKind.If))
        {
            Expect(TokenKind.Not);
            Expect(TokenKind.Exists);
            ifNotExists = true;
        }
        var name = ParseNamePart();
        return new CreateSchemaStatement(start.To(Previous.Span), name, ifNotExists);
    }
    // CREATE SEQUENCE name [AS type] [START WITH n] [INCREMENT BY n] …
    // Everything optional keeps its standard default.
    private CreateSequenceStatement ParseCreateSequence(SourceSpan start)
    {
        ExpectContextual("SEQUENCE");
        var name = ParseObjectName();
        // Start value and increment are both 1 unless written.
        long startValue = 1;
        long increment = 1;
        if (Match(TokenKind.As))
            // The named type is read and not kept.
            _ = ParseDataType();
        while (true)
        {
            // Options may come in any order. A repeated START or INCREMENT overwrites the earlier
            // value.
            if (MatchContextual("START"))
            {
                Expect(TokenKind.With);
                startValue = ParseSignedIntegerLiteral();
                continue;
            }
            if (MatchContextual("INCREMENT"))
            {
                // BY is accepted either as the keyword or as an identifier.
                if (!Match(TokenKind.By) && !MatchContextual("BY"))
                    throw Error(SqlErrorCode.UnexpectedToken, Current.Span, "expected BY but found " + Current.Describe(_source));
                increment = ParseSignedIntegerLiteral();
                if (increment == 0)
                    throw Error(SqlErrorCode.SequenceIncrementZero, Previous.Span, "SEQUENCE INCREMENT BY cannot be 0");
                continue;
            }
            // MINVALUE, MAXVALUE, CACHE, NO and CYCLE are accepted and ignored
            // rather than rejected, with a number after any of them, so a
            // sequence written for another engine's CREATE SEQUENCE still parses.
            if (MatchContextual("MINVALUE") || MatchContextual("MAXVALUE") || MatchContextual("CACHE")
                || MatchContextual("NO") || MatchContextual("CYCLE"))
            {
                // A number after an ignored option is read and dropped. NO is matched on its own,
                // so NO CYCLE reads as NO followed by CYCLE.
                if (Current.Kind is TokenKind.IntegerLiteral or TokenKind.Minus)
                    ParseSignedIntegerLiteral();
                continue;
            }
            break;
        }
        return new CreateSequenceStatement(start.To(Previous.Span), name, startValue, increment);
    }
    private ObjectKind ParseObjectKind()
    {
        // DATABASE and SCHEMA are contextual words, tested after the keyword kinds; the matched
        // token is consumed below.
        var kind = Current.Kind switch
        {
            TokenKind.Table => ObjectKind.Table,
            TokenKind.Collection => ObjectKind.Collection,
            TokenKind.View => ObjectKind.View,
            TokenKind.Function => ObjectKind.Function,
            TokenKind.Procedure => ObjectKind.Procedure,
            _ when MatchContextualPeek("DATABASE") => ObjectKind.Database,
            _ when MatchContextualPeek("SCHEMA") => ObjectKind.Schema,
            _ => throw Error(SqlErrorCode.UnexpectedToken, Current.Span, $"expected a scope before :: but found {Current.Describe(_source)}"),
        };
        Advance();
        return kind;
    }
    // The contextual duals of MatchContextual: the same words, tested without
    // consuming — so a word may also still be an ordinary name elsewhere.
    private bool MatchContextualPeek(string word) => Current.Kind == TokenKind.Identifier
        && SqlKeywords.AsciiIgnoreCaseComparer.Instance.Equals(Current.Span.In(_source), word);
    // WITH (name = value, …). Names are accepted as keywords as well as
    // identifiers because the option namespace is open-ended and callers should
    // not be blocked from using a keyword spelling.
    private List<SqlOption> ParseOptions()
    {
        Expect(TokenKind.With);
        return ParseOptionList();
    }
    // (name[= value], …) — shared by the outer list and a value that is itself
    // a list, such as ENCRYPTION (EPOCH = EACH WRITE, …).
    private List<SqlOption> ParseOptionList()
    {
        Expect(TokenKind.LeftParen);
        var options = new List<SqlOption>();
        do
        {
            options.Add(ParseOption());
        }
        while (Match(TokenKind.Comma));
        Expect(TokenKind.RightParen);
        return options;
    }
    private SqlOption ParseOption()
    {
        var start = Current.Span;
        var path = new List<string>();
        // The option name is a run of words. Names keep their spelling, and keywords take the text
        // SqlKeywords gives them, so NO REBUILD gives the path NO, REBUILD.
        while (TokenKindInfo.IsName(Current.Kind) || Current.IsKeyword)
        {
            path.Add(TokenKindInfo.IsName(Current.Kind) ? Current.Text : SqlKeywords.Text(Current.Kind));
            Advance();
            // A parenthesis, comma, = or literal ends the run, since each one either starts the
            // value or ends the option.
            if (Current.Kind is TokenKind.LeftParen or TokenKind.RightParen or TokenKind.Comma || Current.Kind == TokenKind.Equal)
                break;
            if (TokenKindInfo.IsLiteral(Current.Kind))
                break;
        }
        if (path.Count == 0)
            throw Error(SqlErrorCode.ExpectedName, Current.Span, $"expected an option name but found {Current.Describe(_source)}");
        // Without `=` the option is a bare switch — a positive flag (ABORT),
        // a negation (NO REBUILD) or a complete nested group
        // (ENCRYPTION (…)); with `=` the value may itself be a nested list.
        if (Match(TokenKind.Equal))
        {
            if (Current.Kind == TokenKind.LeftParen)
            {
                var nested = ParseOptionList();
                return new SqlOption(start.To(Previous.Span), path, null, nested);
            }
            var value = ParseExpression(5);
            return new SqlOption(start.To(Previous.Span), path, value, null);
        }
        if (Current.Kind == TokenKind.LeftParen)
        {
            var nested = ParseOptionList();
            return new SqlOption(start.To(Previous.Span), path, null, nested);
        }
        if (TokenKindInfo.IsLiteral(Current.Kind))
        {
            // A literal straight after the name, as in FORMAT N'x', is the
            // option's value.
            var suffixValue = ParseExpression(5);
            return new SqlOption(start.To(Previous.Span), path, suffixValue, null);
        }
        return new SqlOption(start.To(Previous.Span), path, null, null);
    }
    /// <summary>
    /// Carries no message because the diagnostic is recorded before it is thrown. ParseScript and
    /// the static ParseExpression catch it, so it does not reach callers of those entry points.
    /// </summary>
    private sealed class ParseAbort : Exception;
}
