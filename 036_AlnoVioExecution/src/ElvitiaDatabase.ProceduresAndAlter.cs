/*
 * Runs the statement lists of stored procedures inside the one transaction an EXECUTE already
 * holds, and changes a table's column set for ALTER TABLE. RunProcedureStatements walks a list
 * recursively. It refuses transaction-control and schema statements and handles DECLARE,
 * assignment, session settings and control flow itself. Values and conditions are bound through
 * BindExecuteValue and BindExecuteCondition, and every other statement goes to the engine as
 * rewritten SQL text. Variables live in the shared parameters and types dictionaries and in the
 * evaluator's Parameters, so branches and loop bodies see each other's changes. AlterUnderGate
 * resolves the table and demands the alter privilege, then swaps a rebuilt table into the catalog
 * and heap schema and persists the catalog entry in its own read-committed transaction.
 */
namespace AlnoVio.Execution;

using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using AlnoVio.Heap;
using AlnoVio.Indexing;
using AlnoVio.Primitives;
using AlnoVio.Sql;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;
using AlnoVio.Sql.Types;
using AlnoVio.Transactions;
using AlnoVio.Values;
using AlnoVio.Wal;

public sealed partial class ElvitiaDatabase : IAsyncDisposable
{
    /// <summary>
    /// Reports how control left the list: Fallthrough when every statement ran, Returned on RETURN,
    /// Break or Continue for loop control. last keeps the result of the most recent statement that
    /// produced one, and affected sums RowsAffected. Both are ref, so nested branches, loops and
    /// procedures add to the caller's totals. insideLoop is passed on into IF branches, so a BREAK
    /// in an IF inside a WHILE still reaches the loop.
    /// </summary>
    private ProcedureFlow RunProcedureStatements(
        AlnoVio.Sql.Catalog.CatalogProcedure procedure, IReadOnlyList<Statement> statements,
        Dictionary<string, ElvitiaValue> parameters, Dictionary<string, SqlType> types, ExpressionEvaluator evaluator,
        Transactions.ElvitiaTransaction transaction, ref QueryResult last, ref long affected, bool insideLoop)
    {
        foreach (var statement in statements)
        {
            // The message shows the type name without "Statement", so a CommitStatement is
            // reported as "Commit".
            if (statement is BeginTransactionStatement or CommitStatement or RollbackStatement or SavepointStatement)
                throw new InvalidOperationException(
                    $"procedure '{procedure.QualifiedName}' contains {statement.GetType().Name.Replace("Statement", "", StringComparison.Ordinal)}, " +
                    "which is not allowed inside a procedure — the EXECUTE is already one transaction");
            if (statement is CreateTableStatement or CreateIndexStatement or CreateViewStatement or CreateFunctionStatement or
                CreateProcedureStatement or CreateSchemaStatement or DropStatement or
                AlterTableStatement or PermissionStatement or TruncateStatement or RestoreTableStatement or CreateRestorePointStatement)
                throw new InvalidOperationException(
                    $"procedure '{procedure.QualifiedName}' contains a schema statement, which is not allowed inside a procedure yet — " +
                    "run schema changes as their own statements");

            if (statement is DeclareStatement declare)
            {
                foreach (var variable in declare.Variables)
                {
                    var type = TypeSystem.Resolve(variable.Type, true);
                    types[variable.Name] = type;
                    // A variable with no default starts as Null. Its type is registered in types
                    // just before the default is bound, so a default can name variables declared
                    // earlier.
                    parameters[variable.Name] = variable.Default is null ? ElvitiaValue.Null : evaluator.Evaluate(BindExecuteValue(variable.Default, type, types), Row.Empty);
                    // The value is written to both places: parameters feeds statements handed to
                    // the engine, and evaluator.Parameters feeds expressions evaluated here. Later
                    // conditions would read a stale value without the second write.
                    evaluator.Parameters[variable.Name] = parameters[variable.Name];
                }
                continue;
            }
            if (statement is AssignmentStatement assignment)
            {
                // Only names already present in types can be assigned. The new value is then bound
                // and converted to that recorded type.
                if (!types.TryGetValue(assignment.Target, out var type))
                    throw new InvalidOperationException(
                        $"there is no variable called '{assignment.Target}' to assign in procedure " +
                        $"'{procedure.QualifiedName}' — DECLARE it first, or use a parameter name");
                var value = evaluator.Evaluate(BindExecuteValue(assignment.Value, type, types), Row.Empty);
                parameters[assignment.Target] = value;
                evaluator.Parameters[assignment.Target] = value;
                continue;
            }
            if (statement is SessionSetStatement set)
            {
                Session.Apply(set.Name, set.IsOn);
                continue;
            }
            // RETURN ends this list, and because every caller hands Returned upward, it ends the
            // whole body.
            if (statement is ReturnStatement)
                return ProcedureFlow.Returned;
            if (statement is BreakStatement)
            {
                if (!insideLoop) throw new InvalidOperationException($"procedure '{procedure.QualifiedName}' used BREAK outside a WHILE");
                return ProcedureFlow.Break;
            }
            if (statement is ContinueStatement)
            {
                if (!insideLoop) throw new InvalidOperationException($"procedure '{procedure.QualifiedName}' used CONTINUE outside a WHILE");
                return ProcedureFlow.Continue;
            }

            if (statement is IfStatement iF)
            {
                // The condition is evaluated once against an empty row; when IsTrue rejects the
                // result, the Else list is taken.
                var branch = ExpressionEvaluator.IsTrue(evaluator.Evaluate(BindExecuteCondition(iF.Condition, types), Row.Empty))
                    ? iF.Then : iF.Else;
                if (branch is null)
                    continue;

                var flow = RunProcedureStatements(procedure, branch, parameters, types, evaluator, transaction,
                    ref last, ref affected, insideLoop);
                // Any flow other than Fallthrough goes upward, so a BREAK or CONTINUE inside an IF
                // reaches the enclosing WHILE.
                if (flow != ProcedureFlow.Fallthrough)
                    return flow;
                continue;
            }
            if (statement is WhileStatement whileStatement)
            {
                // The condition is rebound and re-evaluated before every iteration, so assignments
                // in the body change the test. Continue only ends the current pass, Break leaves
                // this loop alone, and Returned leaves the procedure.
                while (ExpressionEvaluator.IsTrue(evaluator.Evaluate(BindExecuteCondition(whileStatement.Condition, types), Row.Empty)))
                {
                    var flow = RunProcedureStatements(procedure, whileStatement.Body, parameters, types, evaluator,
                        transaction, ref last, ref affected, insideLoop: true);
                    if (flow == ProcedureFlow.Returned) return ProcedureFlow.Returned;
                    if (flow == ProcedureFlow.Break) break;
                }
                continue;
            }

            if (statement is ExecuteStatement executeStatement)
            {
                if (!Catalog.TryResolve(executeStatement.Name, out var resolved) || resolved is not AlnoVio.Sql.Catalog.CatalogProcedure nested)
                    throw new InvalidOperationException($"there is no procedure called '{executeStatement.Name}' to execute");
                // §09e §9.10 — the nested procedure runs as ITS caller.
                DemandExecute(nested, executeStatement.Name.Span);
                // Arguments are evaluated with this procedure's evaluator and types, so they may
                // use its variables. The nested body receives only the bound argument dictionary,
                // not the caller's variables.
                var nestedParameters = BindExecuteArguments(nested, executeStatement, evaluator, types);
                // The nested procedure shares the caller's transaction, so its changes commit or
                // roll back with the outer EXECUTE.
                last = RunProcedureBody(nested, nestedParameters, transaction);
                affected += last.RowsAffected;
                continue;
            }

            // §06a §15 variable dynamic SQL — evaluate the text now, then run it as a nested
            // batch the way sp_executesql does, sharing variables by name.
            if (statement is ExecuteDynamicStatement dynamic)
            {
                // The SQL text is fixed from the variables' current values, and the same
                // parameters dictionary goes to the nested run.
                var dynamicText = EvaluateDynamicSqlText(dynamic.Sql, evaluator, types);
                last = RunDynamicSql(dynamicText, transaction, parameters);
                affected += last.RowsAffected;
                continue;
            }

            // §06a §12.24 the set-oriented MERGE, bound and changed as ONE statement.
            if (statement is MergeStatement merge)
            {
                // The MERGE outcome is wrapped in a QueryResult with two empty collections around
                // RunMerge's return value, which feeds RowsAffected.
                last = new QueryResult([], [], RunMerge(merge, transaction, parameters));
                affected += last.RowsAffected;
                continue;
            }

            // Every remaining statement is written back to SQL text and run by Engine.Execute with
            // parameters, so it reaches variables by name.
            var text = SqlWriter.Write(statement);
            last = Engine.Execute(text, transaction, parameters);
            affected += last.RowsAffected;
        }
        return ProcedureFlow.Fallthrough;
    }

    /// <summary>
    /// Unlike BindExecuteValue, no coercion is applied; the caller only asks IsTrue of the result.
    /// The first diagnostic becomes the exception message, and the full list is attached.
    /// </summary>
    private BoundExpression BindExecuteCondition(Expression expression, IReadOnlyDictionary<string, SqlType> types)
    {
        var binder = new Binder(Catalog, SqlWriter.Write(expression), autoParameters: null, declaredParameters: types);
        var bound = binder.BindExpressionPublic(expression);
        if (binder.Diagnostics.Count > 0)
            throw new ElvitiaQueryException(binder.Diagnostics[0].Message, binder.Diagnostics);
        return bound;
    }

    /// <summary>
    /// Maps EXECUTE arguments onto procedure parameters. Positional arguments fill parameters by
    /// index, and named ones match case-insensitively; once a named argument appears, positional
    /// ones are refused. A later argument for the same parameter overwrites the earlier value.
    /// Example: for parameters (a, b, c with default 5), EXECUTE p 1, c = 2 binds a=1 and c=2, then
    /// fails because b has no default.
    /// </summary>
    private Dictionary<string, ElvitiaValue> BindExecuteArguments(
        AlnoVio.Sql.Catalog.CatalogProcedure procedure, ExecuteStatement statement,
        ExpressionEvaluator? caller = null, IReadOnlyDictionary<string, SqlType>? types = null)
    {
        var bound = new Dictionary<string, ElvitiaValue>(StringComparer.OrdinalIgnoreCase);
        // Without a caller evaluator a fresh one over Catalog.Paths is used.
        var evaluator = caller ?? new ExpressionEvaluator(Catalog.Paths);
        var named = false;
        for (var index = 0; index < statement.Arguments.Count; index++)
        {
            var argument = statement.Arguments[index];
            if (argument.Name is { } argumentName)
            {
                named = true;
                var parameter = procedure.Parameters.FirstOrDefault(p => string.Equals(p.Name, argumentName, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException($"procedure '{procedure.QualifiedName}' has no parameter called '{argumentName}'");
                bound[parameter.Name] = evaluator.Evaluate(BindExecuteValue(argument.Value, parameter.Type, types), Row.Empty);
            }
            else
            {
                if (named) throw new InvalidOperationException("a positional argument cannot follow a named one in EXECUTE");
                // Example: with two parameters, a third positional argument has index 2 and is
                // refused here.
                if (index >= procedure.Parameters.Count)
                    throw new InvalidOperationException(
                        $"procedure '{procedure.QualifiedName}' takes {procedure.Parameters.Count} " +
                        $"argument(s), and this EXECUTE has {statement.Arguments.Count}");
                var parameter = procedure.Parameters[index];
                bound[parameter.Name] = evaluator.Evaluate(BindExecuteValue(argument.Value, parameter.Type, types), Row.Empty);
            }
        }
        foreach (var parameter in procedure.Parameters)
        {
            if (bound.ContainsKey(parameter.Name)) continue;
            if (parameter.Default is null)
                throw new InvalidOperationException(
                    $"procedure '{procedure.QualifiedName}' requires parameter '{parameter.Name}', " +
                    "which was not supplied and has no default");
            // Defaults are bound without the caller's types, so a default cannot refer to caller
            // variables.
            bound[parameter.Name] = evaluator.Evaluate(BindExecuteValue(parameter.Default, parameter.Type), Row.Empty);
        }
        return bound;
    }

    /// <summary>
    /// Binds an expression and fits it to target: Impossible throws, Identity returns the bound
    /// tree unchanged, and any other result wraps it in an implicit, non-TRY BoundConversion.
    /// </summary>
    private BoundExpression BindExecuteValue(Expression expression, SqlType target, IReadOnlyDictionary<string, SqlType>? types = null)
    {
        var binder = new Binder(Catalog, SqlWriter.Write(expression), autoParameters: null, declaredParameters: types);
        var bound = binder.BindExpressionPublic(expression);
        if (binder.Diagnostics.Count > 0)
            throw new ElvitiaQueryException(binder.Diagnostics[0].Message, binder.Diagnostics);
        if (TypeSystem.Coerce(bound.Type, target) == CoercionResult.Impossible)
            throw new InvalidOperationException($"{bound.Type} cannot be passed as {target}");
        return TypeSystem.Coerce(bound.Type, target) == CoercionResult.Identity
            ? bound
            : new BoundConversion(bound.Span, target, bound, IsImplicit: true, IsTry: false);
    }

    private void DemandExecute(AlnoVio.Sql.Catalog.CatalogObject target, SourceSpan span)
    {
        var authorizer = Engine.Authorizer;
        // With no authorizer configured, every EXECUTE is allowed.
        if (authorizer is null)
            return;
        // Any entry returned by Check counts as a refusal.
        if (authorizer.Check(Engine.CurrentPrincipal, [new RequiredPrivilege(target, PrivilegeFlags.Execute, span, false)]).Count > 0)
            throw new InvalidOperationException($"'{Engine.CurrentPrincipal}' may not execute '{target.QualifiedName}': EXECUTE is required");
    }

    // §09e §9.4 — changing a table's shape is a privilege, separate from everything else.
    private void AlterUnderGate(AlterTableStatement statement)
    {
        if (!Catalog.TryResolve(statement.Name, out var resolved) || resolved is not AlnoVio.Sql.Catalog.CatalogTable table)
            throw new InvalidOperationException($"'{statement.Name.Name.Value}' is not a table or collection in this database");
        DemandAlter(table);

        switch (statement.Action)
        {
            case AddColumnsAction add:
            {
                var columns = new List<CatalogColumn>(table.Columns);
                foreach (var definition in add.Columns)
                {
                    if (table.TryGetColumn(definition.Name.Value, out _))
                        throw new InvalidOperationException($"'{table.Name}' already has a column named '{definition.Name.Value}'");
                    // The ordinal is NextOrdinal plus the columns added so far in this statement.
                    // Example: with NextOrdinal 7 and two new columns, the first gets 7 and the
                    // second 8.
                    var column = Catalog.DefineAddedColumn(table, definition, table.NextOrdinal + columns.Count - table.Columns.Count);
                    if (!column.Type.IsNullable && !column.IsComputed)
                        throw new InvalidOperationException(
                            $"'{definition.Name.Value}' cannot be NOT NULL: the rows already in '{table.Name}' " +
                            "have no value for it and adding a column does not rewrite them, so the constraint would be false the " +
                            "moment it was declared. A DEFAULT does not change that -- a default is applied by a write, and no write happens here.");
                    columns.Add(column);
                }

                // §06b §5.4 step 4 — a record that carries no trailer is padded to the schema's width.
                var updated = table with { Columns = columns };
                // The rebuilt record replaces the table in the catalog. If the table's heap is
                // loaded, its record schema is rebuilt so reads use the new width.
                Catalog.Add(updated);
                if (_heaps.TryGetValue(updated.Id.Value, out var added))
                    added.Schema = TableRecordSchema.For(updated);

                using var transaction = Transactions.BeginTransaction(ElvitiaIsolationLevel.ReadCommitted);
                // The entry records the heap's FirstPage, or PageId.None when no heap is loaded,
                // plus index roots when indexes are loaded, else an empty map.
                Persist(transaction, new CatalogEntry(updated, added?.FirstPage ?? PageId.None,
                    _indexes.TryGetValue(updated.Id.Value, out var indexed) ? RootsOf(indexed) : new Dictionary<string, PageId>()));
                transaction.Commit();
                // The catalog root is recorded only after the commit.
                RecordCatalogRoot();
                return;
            }

            case DropColumnsAction drop:
                DropColumnsUnderGate(table, drop);
                return;

            case DropConstraintAction dropConstraint:
                DropConstraintUnderGate(table, dropConstraint);
                return;
        }

        // Reached by any ALTER action other than the three handled cases.
        throw new NotSupportedException($"{statement.Action.GetType().Name} is not implemented");
    }

    /// <summary>
    /// Dropped columns are not erased. They are removed from the live list by name and appended to
    /// the retired list, which starts from the table's existing Retired columns.
    /// </summary>
    private void DropColumnsUnderGate(AlnoVio.Sql.Catalog.CatalogTable table, DropColumnsAction action)
    {
        // §09e §25.6 — dropping a column a rule reads through ( its quarantine table,
        // §09d §23.7 a checksum over the whole row ) is refused here and NEVER by cascade.
        var columns = new List<CatalogColumn>(table.Columns);
        var retired = new List<CatalogColumn>(table.Retired);
        foreach (var node in action.Columns)
        {
            if (!table.TryGetColumn(node.Value, out var column))
                throw new InvalidOperationException($"'{table.QualifiedName}' has no column called '{node.Value}' to drop");

            // Each column is checked before removal, so one refused column stops the whole
            // statement before the catalog changes.
            RefuseUndroppable(table, column);
            columns.RemoveAll(c => c.Name == column.Name);
            retired.Add(column);
        }
        // A table with a DocumentColumn may lose all its regular columns, since rows can still be
        // stored there.
        if (columns.Count == 0 && table.DocumentColumn is null)
            throw new InvalidOperationException($"'{table.QualifiedName}' would have no columns left, and a row needs somewhere to go");

        var updated = table with { Columns = columns, RetiredColumns = retired };
        // This check runs against the new shape before Catalog.Add, so a refusal leaves the
        // catalog and heap schema as they were.
        RefuseIfSomethingStillNamesThem(updated);
        Catalog.Add(updated);
        if (_heaps.TryGetValue(updated.Id.Value, out var heap))
            heap.Schema = TableRecordSchema.For(updated);

        // §06b §5.3 — the catalog entry moves and the table's `FirstPage` with it.
        using var transaction = Transactions.BeginTransaction(ElvitiaIsolationLevel.ReadCommitted);
        // Persisted the same way as an added column: heap FirstPage or PageId.None, plus index
        // roots when loaded, in a separate read-committed transaction.
        Persist(transaction, new CatalogEntry(updated, heap?.FirstPage ?? PageId.None,
            _indexes.TryGetValue(updated.Id.Value, out var indexed) ? RootsOf(indexed) : new Dictionary<string, PageId>()));
        transaction.Commit();
        RecordCatalogRoot();
    }
}
