/*
 * Carries out the DROP, CREATE VIEW/FUNCTION/PROCEDURE, EXECUTE and EXECUTE-of-a-string statements
 * against the catalog, with the permission checks and catalog persistence each one needs. Create
 * paths check the caller's rights and look for a name clash, then add the object to the in-memory
 * catalog, persist its entry in a fresh transaction and record the catalog root. Procedure calls
 * resolve the name, check EXECUTE rights, bind the arguments and run the body, either inside the
 * ambient transaction or in one of their own. Dynamic SQL is evaluated to text and dispatched by
 * its leading keyword, while a shared depth counter stops strings that EXEC themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlnoVio.Primitives;
using AlnoVio.Sql;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;
using AlnoVio.Sql.Types;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace AlnoVio.Execution;

public sealed partial class ElvitiaDatabase : IAsyncDisposable
{
    private bool DropUnderGate(DropStatement statement)
    {
        // Index drops have their own path; the rest of this method handles sequences and the four
        // routine and relation kinds.
        if (statement.Kind == ObjectKind.Index) return DropIndexUnderGate(statement);

        if (statement.Kind == ObjectKind.Sequence)
        {
            string schema = statement.Name.Schema?.Value ?? Catalog.DefaultSchema;
            string name = statement.Name.Name.Value;
            string key = SequenceKey(schema, name);
            // A sequence lives both in the catalog and in the identity store under the
            // schema-qualified key, so the two are dropped together.
            if (!Catalog.TryResolve(statement.Name, out var resolved) || resolved is not CatalogSequence)
            {
                // When the catalog has no such sequence, an identity entry under the key is still
                // removed; IF EXISTS then turns the miss into false, and without it the miss
                // throws.
                if (Engine.Identities.TryDropSequence(key) && statement.IfExists) return false;
                if (!statement.IfExists)
                    throw new InvalidOperationException($"there is no sequence called '{schema}.{name}' to drop");
                return false;
            }
            // Rights are checked before either store is touched, so a denied caller leaves the
            // sequence intact.
            DemandAlter(resolved);
            Engine.Identities.TryDropSequence(key);
            // Sequences keep their permissions on drop, unlike the relation and routine kinds
            // below, which release them.
            DropObject(resolved, releasePermissions: false);
            return true;
        }

        // Only the kinds this gate knows how to drop get past here.
        if (statement.Kind is not (ObjectKind.Table or ObjectKind.View or ObjectKind.Function
            or ObjectKind.Procedure /* or ObjectKind.Synonym: no such kind in this version */))
        {
            // Any other kind the parser accepts ends here with an error rather than a silent
            // false.
            throw new InvalidOperationException(
                $"DROP {statement.Kind} is parsed and not implemented: this engine has no " +
                $"{statement.Kind.ToString().ToLowerInvariant()}s to drop, because CREATE " +
                $"{statement.Kind.ToString().ToUpperInvariant()} is not implemented either");
        }
        // The resolved object must also match the requested kind, so DROP VIEW on a table name
        // counts as "no such view" and IF EXISTS makes it a no-op.
        if (!Catalog.TryResolve(statement.Name, out var catalogObject) ||
            catalogObject is not (CatalogTable or CatalogView or CatalogFunction or CatalogProcedure) ||
            catalogObject.Kind != statement.Kind)
        {
            // TryResolve binds the name the way the binder does: to this database's
            // current schema when the statement did not qualify, and through the synonyms.
            if (!statement.IfExists)
                throw new InvalidOperationException($"there is no {statement.Kind.ToString().ToLowerInvariant()} " +
                                                    $"called '{statement.Name}' to drop");
            return false;
        }

        // A binary UDF is refused before the ALTER check, so this message appears whatever the
        // caller's rights.
        if (catalogObject is CatalogFunction { IsExternal: true } external)
        {
            throw new InvalidOperationException(
                $"'{external.QualifiedName}' is a binary UDF loaded from the UDF directory — remove the assembly " +
                "and reopen the database rather than DROP FUNCTION");
        }

        DemandAlter(catalogObject);
        DropObject(catalogObject, releasePermissions: true);
        return true;
    }

    private CatalogView CreateViewUnderGate(CreateViewStatement statement)
    {
        string declared = statement.Name.Name.Value;
        string schema = statement.Name.Schema?.Value ?? Catalog.DefaultSchema;

        // Permission is checked first, so a caller without CREATE rights learns nothing about
        // which names are taken.
        DemandCreate(schema, declared);

        // The clash check compares only the bare name, ignoring case, schema and kind: an existing
        // table "Orders" blocks a view "orders" in any schema.
        if (Catalog.Objects.Any(existing => string.Equals(existing.Name, declared, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException(
                $"'{declared}' already exists. Dropping it and declaring it again is how a view is replaced -- a " +
                "silent replacement would change what every query naming it means.");

        // The current counter value becomes the view's id and the counter moves on, so each
        // defined object gets a distinct id.
        var view = Catalog.DefineView(new ObjectId(_nextObjectId++), statement);
        Catalog.Add(view);

        using var transaction = Transactions.BeginTransaction();
        // A view owns no pages, so its entry carries no root page, an empty page map and no
        // dropping transaction.
        Persist(transaction, new CatalogEntry(
            view,
            PageId.None,
            new Dictionary<string, PageId>(),
            DroppedBy: default));
        transaction.Commit();
        // The root is recorded only after the commit, so it never points at an entry that was not
        // committed.
        RecordCatalogRoot();
        return view;
    }

    private CatalogFunction CreateFunctionUnderGate(CreateFunctionStatement statement)
    {
        string declared = statement.Name.Name.Value;
        string schema = statement.Name.Schema?.Value ?? Catalog.DefaultSchema;
        DemandCreate(schema, declared);

        if (Catalog.Objects.Any(existing => string.Equals(existing.Name, declared, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException(
                $"'{declared}' already exists. Dropping it and declaring it again is how a function is replaced -- a " +
                "silent replacement would change what every call naming it means.");

        // The body is checked before an id is taken or the catalog changes, so an invalid function
        // leaves no trace.
        ValidateFunctionBody(statement);
        var function = Catalog.DefineFunction(new ObjectId(_nextObjectId++), statement);
        Catalog.Add(function);

        using var transaction = Transactions.BeginTransaction();
        Persist(transaction, new CatalogEntry(function, PageId.None, new Dictionary<string, PageId>(), DroppedBy: default));
        transaction.Commit();
        RecordCatalogRoot();
        return function;
    }

    private CatalogProcedure CreateProcedureUnderGate(CreateProcedureStatement statement)
    {
        string declared = statement.Name.Name.Value;
        string schema = statement.Name.Schema?.Value ?? Catalog.DefaultSchema;
        DemandCreate(schema, declared);

        if (Catalog.Objects.Any(existing => string.Equals(existing.Name, declared, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException(
                $"'{declared}' already exists. Dropping it and declaring it again is how a procedure is replaced -- a " +
                "silent replacement would change what every EXECUTE naming it means.");

        // Procedure bodies are not bound here; their statements are only checked when EXECUTE runs
        // them.
        var procedure = Catalog.DefineProcedure(new ObjectId(_nextObjectId++), statement);
        Catalog.Add(procedure);
        using var transaction = Transactions.BeginTransaction();
        Persist(transaction, new CatalogEntry(procedure, PageId.None, new Dictionary<string, PageId>(),
            DroppedBy: default));
        transaction.Commit();
        RecordCatalogRoot();
        return procedure;
    }

    private void ValidateFunctionBody(CreateFunctionStatement statement)
    {
        // Parameter types are resolved once and keyed without regard to case, so @Total and @total
        // name the same parameter.
        var parameters = statement.Parameters.Select(
                parameter => new CatalogParameter(parameter.Name, TypeSystem.Resolve(parameter.Type), parameter.Default))
            .ToList();
        var parameterTypes = parameters.ToDictionary(
            parameter => parameter.Name,
            parameter => parameter.Type,
            StringComparer.OrdinalIgnoreCase);
        if (statement.IsInlineTableValued)
        {
            // The binder is given the body's own SQL text, which its diagnostics refer to.
            string sql = SqlWriter.Write(statement.TableBody!);
            var inlineBinder = new Binder(Catalog, sql, declaredParameters: parameterTypes);
            // An inline table-valued body is a single query, so it is bound as a SELECT with the
            // declared parameters in scope.
            var inlineTable = new SelectStatement(default, statement.TableBody!, null, null, null);
            inlineBinder.BindSelect(inlineTable);
            if (inlineBinder.Diagnostics.Count > 0)
                throw new ElvitiaQueryException(
                    $"the body of function '{statement.Name}' is not valid: {inlineBinder.Diagnostics[0].Message}",
                    inlineBinder.Diagnostics);
            return;
        }
        if (statement.IsMultiStatementTableValued)
        {
            // Multi-statement table-valued bodies pass without binding.
            return;
        }
        var returnType = TypeSystem.Resolve(statement.ReturnType!);
        string bodySql = SqlWriter.Write(new SqlScript(default, statement.Body));
        var binder = new Binder(Catalog, bodySql);
        // A scalar body must bind against its parameters and produce a value of the declared
        // return type on its paths, because requireReturnValue is set.
        binder.BindRoutineBody(statement.Body, parameters, returnType, requireReturnValue: true);
        if (binder.Diagnostics.Count > 0)
            throw new ElvitiaQueryException(
                $"the body of function '{statement.Name}' is not valid: {binder.Diagnostics[0].Message}",
                binder.Diagnostics);
    }

    private QueryResult ExecuteProcedureUnderGate(ExecuteStatement statement)
    {
        if (!Catalog.TryResolve(statement.Name, out var catalogObject) || catalogObject is not CatalogProcedure procedure)
            throw new InvalidOperationException($"there is no procedure called '{statement.Name}' to execute");
        // The statement's name span is passed along, so a denial can point at the name in the
        // text.
        DemandExecute(procedure, statement.Name.Span);

        var arguments = BindExecuteArguments(procedure, statement);

        var ambient = _ambient;
        // Inside an ambient transaction the body joins it and nothing is committed here; the outer
        // statement owns commit and rollback.
        if (ambient is not null)
            return RunProcedureBody(procedure, arguments, ambient);

        using var transaction = Transactions.BeginTransaction();
        var result = RunProcedureBody(procedure, arguments, transaction);
        // Commit is reached only if the body finished; an exception leaves the transaction to be
        // disposed without a commit.
        transaction.Commit();
        return result;
    }

    // EXECUTE of a string expression: evaluate it with the engine's parameters and run the text.
    private QueryResult ExecuteDynamicUnderGate(ExecuteDynamicStatement statement)
    {
        var evaluator = new ExpressionEvaluator(Catalog.Paths);
        // A top-level string sees the engine's parameters; types stays null, so the binder gets no
        // declared parameter types.
        foreach (var (name, value) in Engine.Parameters)
            evaluator.Parameters[name] = value;
        string sql = EvaluateDynamicSqlText(statement.Sql, evaluator, types: null);
        // A null transaction sends the text down the same self-managing paths a statement typed by
        // the user would take.
        return RunDynamicSql(sql, null);
    }

    private QueryResult RunDynamicSql(
        string sql,
        ElvitiaTransaction? transaction,
        Dictionary<string, ElvitiaValue>? parameters = null)
    {
        // The counter is shared by every nesting level: each EXEC of a string that holds another
        // EXEC of a string raises it by one, and the next level past the limit throws.
        if (_dynamicSqlDepth >= MaxDynamicSqlDepth)
            throw new InvalidOperationException(
                $"dynamic SQL nested more than {MaxDynamicSqlDepth} levels deep — a string that " +
                "EXEC-s itself would never stop");
        _dynamicSqlDepth++;

        try
        {
            // Order matters: EXECUTE is recognised first, schema statements next, transaction
            // control is then refused, MERGE is peeled off, and everything else goes to the
            // general executor.
            if (IsExecuteStatement(sql))
            {
                var inner = ParseStatement(sql);
                return inner switch
                {
                    ExecuteStatement procedure => transaction is null
                        ? ExecuteProcedureUnderGate(procedure)
                        : RunProcedureUnderTransaction(procedure, transaction),
                    ExecuteDynamicStatement nested => RunNestedDynamic(nested, transaction, parameters),
                    _ => throw new InvalidOperationException(
                        "EXECUTE parsed as " + inner.GetType().Name + ", which is not runnable here"),
                };
            }

            if (IsSchemaStatement(sql))
                return ExecuteSchema(sql);
            if (TransactionControl.Of(sql) is not null)
                throw new InvalidOperationException(
                    "dynamic SQL cannot contain BEGIN/COMMIT/ROLLBACK — the outer statement already owns the transaction");

            // MERGE runs through its own path rather than Engine.Execute.
            if (MemoryExtensions.StartsWith(
                    MemoryExtensions.TrimStart(MemoryExtensions.AsSpan(sql)),
                    MemoryExtensions.AsSpan("MERGE"),
                    StringComparison.OrdinalIgnoreCase))
            {
                // The cast holds because the text begins with MERGE; inside a transaction the
                // caller only gets the affected-row count, with no columns or rows.
                var merge = (MergeStatement)ParseStatement(sql);
                return transaction is null
                    ? ExecuteMerge(sql)
                    : new QueryResult([], [], RunMerge(merge, transaction));
            }

            // Inside a transaction the outer parameters go along with the text to the engine.
            return transaction is null
                ? Execute(sql)
                : Engine.Execute(sql, transaction, parameters);
        }
        finally
        {
            // The decrement sits in finally, so a failing nested statement does not leave the
            // depth raised for later statements.
            _dynamicSqlDepth--;
        }
    }

    private QueryResult RunProcedureUnderTransaction(
        ExecuteStatement statement,
        ElvitiaTransaction transaction)
    {
        // Same resolution, permission check and argument binding as the gate path, but the body
        // always joins the given transaction.
        if (!Catalog.TryResolve(statement.Name, out var catalogObject) || catalogObject is not CatalogProcedure procedure)
            throw new InvalidOperationException($"there is no procedure called '{statement.Name}' to execute");
        DemandExecute(procedure, statement.Name.Span);
        var arguments = BindExecuteArguments(procedure, statement);
        return RunProcedureBody(procedure, arguments, transaction);
    }

    // A nested EXECUTE of a string sees the outer parameters, or the engine's when there are none.
    private QueryResult RunNestedDynamic(
        ExecuteDynamicStatement statement,
        ElvitiaTransaction? transaction,
        Dictionary<string, ElvitiaValue>? parameters)
    {
        var evaluator = new ExpressionEvaluator(Catalog.Paths);
        // Outer parameters, when present, take the place of the engine's rather than being merged
        // with them.
        if (parameters is not null)
            foreach (var (name, value) in parameters)
                evaluator.Parameters[name] = value;
        else
            foreach (var (name, value) in Engine.Parameters)
                evaluator.Parameters[name] = value;
        // Each outer parameter is declared as Variant, so the binder accepts any of them whatever
        // value they hold; with no outer parameters types is null.
        var types = parameters?.Keys.ToDictionary(
            name => name,
            _ => SqlType.Variant,
            StringComparer.OrdinalIgnoreCase);
        string sql = EvaluateDynamicSqlText(statement.Sql, evaluator, types);
        return RunDynamicSql(sql, transaction, parameters);
    }

    // Binds and evaluates the expression; it must yield a non-empty string.
    private string EvaluateDynamicSqlText(
        Expression expression,
        ExpressionEvaluator evaluator,
        IReadOnlyDictionary<string, SqlType>? types)
    {
        var binder = new Binder(Catalog, SqlWriter.Write(expression), declaredParameters: types);
        var bound = binder.BindExpressionPublic(expression);
        if (binder.Diagnostics.Count > 0)
            throw new ElvitiaQueryException(
                "the dynamic SQL expression is not valid: " + binder.Diagnostics[0].Message,
                binder.Diagnostics);

        // Row.Empty means the expression has no row to read: literals, parameters and functions of
        // them can produce the text.
        var value = evaluator.Evaluate(bound, Row.Empty);
        // Only a non-null Utf8 value passes: 'SELECT 1' is accepted, while NULL or the number 42
        // is rejected.
        if (value.IsNullLike || value.TypeCode != ElvitiaTypeCode.Utf8)
            throw new InvalidOperationException(
                "EXECUTE of an expression needs a non-null string — the dynamic SQL text");
        string text = value.AsString;
        // Whitespace-only text such as '   ' is refused as well as the empty string.
        if (string.IsNullOrWhiteSpace(text))
            throw new InvalidOperationException("EXECUTE of an empty string does nothing useful");
        return text;
    }

    private static Statement ParseStatement(string sql) => SqlParser.ParseStatement(sql);

    private QueryResult RunProcedureBody(
        CatalogProcedure procedure,
        Dictionary<string, ElvitiaValue> parameters,
        ElvitiaTransaction transaction)
    {
        QueryResult? finalResult = null;
        long rowsAffected = 0;
        // Parameter types come from the procedure's declaration, keyed without regard to case like
        // the bound arguments.
        var types = procedure.Parameters.ToDictionary(parameter => parameter.Name, parameter => parameter.Type, StringComparer.OrdinalIgnoreCase);
        var evaluator = new ExpressionEvaluator(Catalog.Paths);
        foreach (var (name, value) in parameters)
            evaluator.Parameters[name] = value;
        // The statement runner fills finalResult and rowsAffected through ref as it goes, and
        // reports how control left the body.
        var flow = RunProcedureStatements(procedure, procedure.Body, parameters, types, evaluator, transaction,
            ref finalResult, ref rowsAffected, insideLoop: false);
        // Break or Continue reaching the top level means no enclosing WHILE took it.
        if (flow is ProcedureFlow.Break or ProcedureFlow.Continue)
            throw new InvalidOperationException(
                $"procedure '{procedure.QualifiedName}' used BREAK/CONTINUE outside a WHILE");

        // A result set with rows is returned as is; otherwise the caller gets only the
        // affected-row count, so a final empty SELECT yields a count rather than columns.
        return finalResult is not null && finalResult.Rows is { Count: > 0 }
            ? finalResult
            : new QueryResult([], [], rowsAffected);
    }
}
