using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using AlnoVio.Heap;
using AlnoVio.Primitives;
using AlnoVio.Security;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;
using AlnoVio.Sql.Types;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// Runs one statement against storage: parse, bind, plan, execute.
///
/// A SELECT becomes a tree of operators; a write is planned the same way and drained.
/// </summary>
public sealed partial class QueryEngine
{
    // Each statement reads from its own snapshot.
    private QueryResult Run(string sql, ElvitiaTransaction transaction)
    {
        transaction.SnapshotForStatement();
        // The statement's literal values stay visible while it runs; a nested Run puts back the
        // values it found.
        StatementShape shape = StatementShape.Of(sql);
        // The caller's values are saved so a nested Run can put them back; shape may be null,
        // which leaves no values in place.
        IReadOnlyList<ElvitiaValue>? rentedValues = _shapeValues;
        // The values belong to the shape and stay valid only until Release below.
        _shapeValues = shape?.Values;
        try
        {
            return Run(sql, transaction, shape);
        }
        finally
        {
            // The caller's values are put back before the shape is released, so nothing refers to
            // a released shape once this returns.
            _shapeValues = rentedValues;
            StatementShape.Release(shape);
        }
    }

    private QueryResult Run(string sql, ElvitiaTransaction transaction, StatementShape? shape)
    {
        // A statement without the keyword pays nothing for the feature: no catalog is opened.
        if (CatalogAsOf is null || !sql.Contains("SYSTEM_TIME", StringComparison.OrdinalIgnoreCase))
            return RunPlanned(sql, transaction, shape);
        return RunHistorical(sql, transaction, shape);
    }

    private QueryResult RunPlanned(string sql, ElvitiaTransaction transaction, StatementShape? shape)
    {
        (Statement parsed, BoundStatement bound, BoundStatement original, bool explain) = Plan(sql, shape);

        if (Authorizer is not null)
        {
            IReadOnlyList<AccessDenial> denied = Authorizer.Check(CurrentPrincipal, bound.RequiredPrivileges);
            if (denied.Count > 0)
            {
                // Every denial is reported together, one message per line, not just the first.
                string message = string.Join(Environment.NewLine, denied.Select(d => d.Message));
                var diagnostics = new List<SqlDiagnostic>();
                diagnostics.AddRange(denied.Select(d => d.Diagnostic));
                throw new ElvitiaQueryException(message, diagnostics);
            }
        }

        if (Optimize)
            bound = original;

        AccessToken token = TokenFor(bound);

        // EXPLAIN plans but does not run: it renders the tree and stops.
        if (explain)
            return ExplainCommand(bound, parsed, transaction, token);

        // TimeTravel returns null when the command reads the present.
        ElvitiaTransaction? historical = TimeTravel(bound.Command);
        try
        {
            // From here on, the historical transaction replaces the caller's; the finally block
            // disposes of it, and never of the caller's.
            if (historical is not null)
                transaction = historical;

            DemandWritable(bound.Command, transaction);

            QueryResult result = bound.Command switch
            {
                BoundQuery query => ExecuteQuery(query, bound, Unwrap(parsed), transaction, token),
                BoundInsert insert => ExecuteInsert(insert, bound, transaction, token),
                BoundUpdate update => ExecuteUpdate(update, bound, transaction, token),
                BoundDelete delete => ExecuteDelete(delete, bound, transaction, token),

                _ => throw new ElvitiaQueryException(bound.Command?.GetType().Name + " is bound but not executed yet")
            };
            return result;
        }
        finally
        {
            historical?.Dispose();
        }
    }

    /// <summary>
    /// A transaction opened read-only refuses every write before it runs.
    /// </summary>
    private static void DemandWritable(BoundCommand command, ElvitiaTransaction transaction)
    {
        // A null command passes this check and is rejected later, when the statement is
        // dispatched.
        if (!transaction.IsReadOnly || command is BoundQuery or null)
            return;
        throw new ElvitiaQueryException("this transaction was opened read-only, so it cannot " + command switch
        {
            BoundInsert => "insert",
            BoundUpdate => "update",
            BoundDelete => "delete",
            _ => "change"
        } + " rows. Open one without readOnly to write, or run the statement outside this transaction.");
    }

    private static SelectStatement? Unwrap(Statement statement) => statement switch
    {
        SelectStatement select => select,
        WithStatement { Body: SelectStatement select } => select,
        _ => null
    };

    /// <summary>
    /// A statement with a FOR SYSTEM_TIME clause is read against the state as of that instant,
    /// and only a read may carry one.
    /// </summary>
    private QueryResult RunHistorical(string sql, ElvitiaTransaction transaction, StatementShape? shape)
    {
        // The shape's text is parsed when there is one; otherwise the raw SQL is.
        string text = shape?.Text ?? sql;
        Statement parsed = SqlParser.ParseStatement(text);
        bool explain = parsed is ExplainStatement;
        // EXPLAIN is unwrapped here, so the instant search, binding and execution all see the
        // inner statement.
        Statement statement = parsed is ExplainStatement wrapper ? wrapper.Statement : parsed;

        // Without a literal instant, the statement is planned as usual, even if it mentions
        // SYSTEM_TIME.
        if (InstantIn(statement) is not { } instant)
            return RunPlanned(sql, transaction, shape);

        // Reachability is checked before the historical transaction opens, so an unreachable
        // instant opens nothing.
        DemandReachable?.Invoke(instant);
        using ElvitiaTransaction historical = _transactions.BeginTimeTravel(instant);

        // Names are bound against the catalog as it stood at the instant, not against the current
        // one.
        BoundStatement bound = new Binder(CatalogAsOf!(historical), text, TypesOf(shape)).Bind(statement);
        if (!bound.IsValid || bound.Command is null)
            throw new ElvitiaQueryException(
                new SqlSyntaxException(text, bound.Diagnostics).Message, bound.Diagnostics);

        if (Authorizer is not null)
        {
            IReadOnlyList<AccessDenial> denied = Authorizer.Check(CurrentPrincipal, bound.RequiredPrivileges);
            if (denied.Count > 0)
            {
                string message = string.Join(Environment.NewLine, denied.Select(d => d.Message));
                var diagnostics = new List<SqlDiagnostic>();
                diagnostics.AddRange(denied.Select(d => d.Diagnostic));
                throw new ElvitiaQueryException(message, diagnostics);
            }
        }

        AccessToken token = TokenFor(bound);
        TimeTravel(bound.Command)?.Dispose();

        if (explain)
            return ExplainCommand(bound, statement, historical, token);

        return bound.Command is BoundQuery query
            ? ExecuteQuery(query, bound, Unwrap(statement), historical, token)
            : throw new ElvitiaQueryException("FOR SYSTEM_TIME reads history, and a statement that changes it cannot also be one; " +
                bound.Command.GetType().Name + " is not a read");
    }

    /// <summary>
    /// The instant a FOR SYSTEM_TIME clause carries, wherever in the FROM list it appears; the
    /// first one found stands.
    /// </summary>
    private static DateTimeOffset? InstantIn(Statement statement)
    {
        // Only a plain SELECT with a FROM list is searched. A WITH statement or a write yields
        // null here and takes the ordinary path.
        if (statement is not SelectStatement { Query: SelectQuery { From: { } from } })
            return null;
        foreach (TableReference reference in from)
        {
            if (InstantIn(reference) is { } instant)
                return instant;
        }
        return null;
    }

    private static DateTimeOffset? InstantIn(TableReference reference) => reference switch
    {
        NamedTableReference { Temporal: { Kind: TemporalKind.AsOf, Start: LiteralExpression start } } =>
            InstantOf(start),
        JoinTableReference join => InstantIn(join.Left) ?? InstantIn(join.Right),
        ApplyTableReference apply => InstantIn(apply.Left) ?? InstantIn(apply.Right),
        ParenthesizedTableReference paren => InstantIn(paren.Inner),
        _ => null
    };

    /// <summary>
    /// EXPLAIN plans a statement and renders the tree without executing it. A statement that has
    /// no plan is rejected here rather than silently skipped.
    /// </summary>
    private QueryResult ExplainCommand(
        BoundStatement bound, Statement statement, ElvitiaTransaction transaction, AccessToken token)
    {
        ExpressionEvaluator evaluator = NewEvaluator();
        var diagnostics = new PlanDiagnostics();
        // EXPLAIN names the same refusals the statement itself would draw.
        DemandWritable(bound.Command, transaction);

        QueryOperator root = bound.Command switch
        {
            BoundQuery query => PlanQuery(query, Unwrap(statement), transaction, evaluator, token, 0, bound.OrderBy,
                diagnostics),
            BoundInsert insert => new InsertOperator(_heaps(insert.Target), insert, transaction, evaluator, token,
                IndexesOf(insert.Target), _transactions.CommitLog, Checks, References),
            BoundUpdate update => new UpdateOperator(_heaps(update.Target), update, transaction, evaluator,
                BuildRowSource(update.Rows, transaction, evaluator, token, diagnostics, false), token,
                IndexesOf(update.Target), _transactions.CommitLog, Checks, References),
            BoundDelete delete => new DeleteOperator(_heaps(delete.Target), transaction,
                BuildRowSource(delete.Rows, transaction, evaluator, token, diagnostics, true), token, delete.Target,
                _transactions.CommitLog, References),

            _ => throw new ElvitiaQueryException(bound.Command?.GetType().Name + " is bound but not planned yet")
        };

        IReadOnlyList<string> lines = PlanExplainer.Explain(
            root, new BoundPrinter(Aliases(bound.Command), _shapeValues),
            bound, diagnostics);
        // Each plan line becomes a one-column row under "plan". The affected count is 0 because
        // nothing ran.
        return new QueryResult(
            ["plan"],
            lines.Select(line => new Row([ElvitiaValue.FromString(line)])).ToArray(),
            0);
    }

    /// <summary>
    /// The aliases of every query in a command's tree, for the plan printer to look up.
    /// </summary>
    private static Dictionary<int, string> Aliases(BoundCommand? command)
    {
        var aliases = new Dictionary<int, string>();
        CollectAliases(command, aliases);
        return aliases;
    }

    /// <summary>
    /// The token a bound statement carries, minted from its required privileges on first use.
    /// </summary>
    private static AccessToken TokenFor(BoundStatement bound)
    {
        // The token is stored on the bound statement, so later runs of the same statement reuse it
        // instead of minting a new one.
        if (bound.AccessToken is { } carried)
            return carried;
        AccessToken minted = Mint(bound.RequiredPrivileges);
        bound.AccessToken = minted;
        return minted;
    }

    /// <summary>
    /// The statement's privileges, split into the read half and the write half a token carries.
    /// </summary>
    private static AccessToken Mint(IReadOnlyList<RequiredPrivilege> required)
    {
        // Each privilege adds at most one read and one write, so neither buffer can outgrow
        // required.Count. For example, Select|Update on t1 and Insert on t2 give reads [t1] and
        // writes [t1, t2].
        Span<ObjectId> reads = stackalloc ObjectId[required.Count];
        Span<ObjectId> writes = stackalloc ObjectId[required.Count];
        int readCount = 0, writeCount = 0;
        for (int i = 0; i < required.Count; i++)
        {
            RequiredPrivilege r = required[i];
            if ((r.Privileges & PrivilegeFlags.Select) != 0) reads[readCount++] = r.Object.Id;
            if ((r.Privileges & (PrivilegeFlags.Insert | PrivilegeFlags.Update | PrivilegeFlags.Delete)) != 0)
                writes[writeCount++] = r.Object.Id;
        }
        return AccessToken.Grant(reads[..readCount], writes[..writeCount]);
    }

    private QueryResult ExecuteQuery(
        BoundQuery query, BoundStatement bound, SelectStatement? statement,
        ElvitiaTransaction transaction, AccessToken token)
    {
        // A cached physical plan is only reused when its validity record still holds and it can
        // be checked out; otherwise the query runs on a tree built now.
        RentedPlan? rented = bound.PhysicalPlan as RentedPlan;
        // Validity is checked before TryRent, so a stale plan is never checked out. TryRent can
        // fail while another statement holds the plan; this call then builds a tree of its own.
        bool handedOut = rented is not null && rented.Validity.StillHolds(this) && rented.TryRent();

        QueryOperator root;
        ExpressionEvaluator evaluator;
        if (handedOut)
        {
            root = rented!.Plan;
            evaluator = rented.Evaluator!;
            Interlocked.Increment(ref _physicalPlanRents);
            // A reused evaluator still holds the previous run's parameters, so they are filled
            // before the tree runs.
            FillParameters(evaluator);
            // A cached tree still points at the transaction and token it last ran with; it must be
            // rebound before it runs.
            root.RebindTree(new PlanBinding(transaction, token, evaluator));
        }
        else
        {
            Interlocked.Increment(ref _physicalPlanBuilds);
            (root, evaluator) = Plan(query, statement, transaction, token, bound.OrderBy);

            // A tree that holds subqueries is not cached; a reusable one replaces a cached plan
            // that no longer holds.
            if (root.TreeReusable && evaluator.Subqueries.Count == 0
                && (rented is null || !rented.Validity.StillHolds(this)))
            {
                var built = new RentedPlan(root, evaluator, ValidityFor(bound));
                // The new plan is checked out to this call at once, so no other statement can take
                // it while it runs; the finally block hands it back.
                handedOut = built.TryRent();
                rented = built;
                bound.PhysicalPlan = built;
            }
        }

        MemoryBudget budget = ThreadBudget;
        MemoryBudget.Scope admitted = budget.Begin(MemoryLimit);
        try
        {
            Arm(root, evaluator, transaction, budget);

            PlanObserver?.Invoke(new ExecutedPlan(root, evaluator.Subqueries.Values.ToArray()));

            // WITH TIMING ON drains the plan and reports only the count: materializing
            // the rows first would charge the timer with work the statement does not return.
            if (_drainRows)
            {
                // Drain counts rows without keeping them, so the result carries a count and no
                // rows.
                long produced = root.Drain();
                return new QueryResult(
                    query.OutputNames,
                    Array.Empty<Row>(),
                    produced,
                    query.OutputTypes);
            }

            // A scalar-value sink takes the tree's single value directly when the tree can
            // hand one back; otherwise the ordinary result is materialized.
            if (_scalarMode && root.TryMaterializeScalar(out ElvitiaValue? scalar))
            {
                // The single value is stored on the engine and the returned result is empty; a
                // caller must check _scalarHandled to know where the value went.
                _scalarHandled = true;
                _scalarValue = scalar;
                return QueryResult.Empty(query.OutputNames, query.OutputTypes);
            }
            return root.MaterializeResult(query.OutputNames, query.OutputTypes);
        }
        finally
        {
            // The budget scope ends even when execution throws, so LastQueryMemory always reflects
            // this statement. The plan is handed back only after that.
            LastQueryMemory = budget.End(in admitted);
            if (handedOut)
                rented!.Return();
        }
    }

    private QueryResult ExecuteInsert(
        BoundInsert insert, BoundStatement bound, ElvitiaTransaction transaction, AccessToken token)
    {
        // A VALUES-only INSERT reuses its plan, like SELECT; an INSERT … SELECT is rebuilt each time.
        RentedPlan? rented = insert.Query is null ? bound.PhysicalPlan as RentedPlan : null;
        bool handedOut = rented is not null && rented.Validity.StillHolds(this) && rented.TryRent();

        InsertOperator inserter;
        ExpressionEvaluator evaluator;
        if (handedOut)
        {
            inserter = (InsertOperator)rented!.Plan;
            evaluator = rented.Evaluator!;
            FillParameters(evaluator);
            inserter.Rebind(new PlanBinding(transaction, token, evaluator));
        }
        else
        {
            evaluator = NewEvaluator();
            inserter = new InsertOperator(_heaps(insert.Target), insert, transaction, evaluator, token,
                IndexesOf(insert.Target), _transactions.CommitLog, Checks, References);

            if (inserter.TreeReusable
                && (rented is null || !rented.Validity.StillHolds(this)))
            {
                var built = new RentedPlan(inserter, evaluator, ValidityFor(bound));
                handedOut = built.TryRent();
                rented = built;
                bound.PhysicalPlan = built;
            }
        }

        MemoryBudget budget = ThreadBudget;
        try
        {
            // No budget is open and none is asked for on the plain VALUES path.
            if (MemoryLimit <= 0 && insert.Query is null)
            {
                Arm(inserter, evaluator, transaction, budget);
                inserter.Execute(static _ => true);
                return ReturningResult(insert.Returning, inserter.ReturnedRows, inserter.RowsWritten);
            }

            MemoryBudget.Scope admitted = budget.Begin(MemoryLimit);
            try
            {
                Arm(inserter, evaluator, transaction, budget);

                if (insert.Query is null)
                {
                    inserter.Execute(static _ => true);
                    return ReturningResult(insert.Returning, inserter.ReturnedRows, inserter.RowsWritten);
                }
                (QueryOperator source, ExpressionEvaluator sourceEvaluator) = Plan(
                    insert.Query, null, transaction, token, null);
                Arm(source, sourceEvaluator, transaction, budget);

                // The insert reads its source fully before it begins writing, so the two can
                // never overlap.
                var rows = new List<Row>();
                // Every buffered row is charged to the budget, so a source too large for the limit
                // fails before any row is written.
                source.Execute(row =>
                {
                    budget.Reserve(MemoryBudget.RowCost(row.Length));
                    rows.Add(row);
                    return true;
                });
                inserter.WriteMany(rows);
                return ReturningResult(insert.Returning, inserter.ReturnedRows, inserter.RowsWritten);
            }
            finally
            {
                LastQueryMemory = budget.End(in admitted);
            }
        }
        finally
        {
            if (handedOut)
                rented!.Return();
        }
    }

    private QueryResult ExecuteUpdate(
        BoundUpdate update, BoundStatement bound, ElvitiaTransaction transaction, AccessToken token)
    {
        // Plan reuse follows SELECT's rules.
        RentedPlan? rented = bound.PhysicalPlan as RentedPlan;
        bool handedOut = rented is not null && rented.Validity.StillHolds(this) && rented.TryRent();

        QueryOperator updater;
        ExpressionEvaluator evaluator;
        if (handedOut)
        {
            updater = rented!.Plan;
            evaluator = rented.Evaluator!;
            FillParameters(evaluator);
            updater.RebindTree(new PlanBinding(transaction, token, evaluator));
        }
        else
        {
            evaluator = NewEvaluator();
            QueryOperator source = BuildRowSource(update.Rows, transaction, evaluator, token, null, false);
            updater = new UpdateOperator(_heaps(update.Target), update, transaction, evaluator, source, token,
                IndexesOf(update.Target), _transactions.CommitLog, Checks, References);

            // A source carrying a subquery is not cached.
            if (updater.TreeReusable && evaluator.Subqueries.Count == 0
                && (rented is null || !rented.Validity.StillHolds(this)))
            {
                var built = new RentedPlan(updater, evaluator, ValidityFor(bound));
                handedOut = built.TryRent();
                rented = built;
                bound.PhysicalPlan = built;
            }
        }

        MemoryBudget budget = ThreadBudget;
        MemoryBudget.Scope admitted = budget.Begin(MemoryLimit);
        try
        {
            Arm(updater, evaluator, transaction, budget);

            updater.Execute(static _ => true);

            // The tree here, whether reused or built, is always the UpdateOperator created below,
            // so this cast holds.
            var result = (UpdateOperator)updater;
            return ReturningResult(update.Returning, result.ReturnedRows, result.RowsWritten);
        }
        finally
        {
            LastQueryMemory = budget.End(in admitted);
            if (handedOut)
                rented!.Return();
        }
    }

    private QueryResult ExecuteDelete(
        BoundDelete delete, BoundStatement bound, ElvitiaTransaction transaction, AccessToken token)
    {
        RentedPlan? rented = bound.PhysicalPlan as RentedPlan;
        bool handedOut = rented is not null && rented.Validity.StillHolds(this) && rented.TryRent();

        QueryOperator deleter;
        ExpressionEvaluator evaluator;
        if (handedOut)
        {
            deleter = rented!.Plan;
            evaluator = rented.Evaluator!;
            FillParameters(evaluator);
            deleter.RebindTree(new PlanBinding(transaction, token, evaluator));
        }
        else
        {
            evaluator = NewEvaluator();
            QueryOperator source = BuildRowSource(delete.Rows, transaction, evaluator, token, null, true);
            deleter = new DeleteOperator(_heaps(delete.Target), transaction, source, token, delete.Target,
                _transactions.CommitLog, References);

            // As UPDATE's: a source carrying a subquery is not cached.
            if (deleter.TreeReusable && evaluator.Subqueries.Count == 0
                && (rented is null || !rented.Validity.StillHolds(this)))
            {
                var built = new RentedPlan(deleter, evaluator, ValidityFor(bound));
                handedOut = built.TryRent();
                rented = built;
                bound.PhysicalPlan = built;
            }
        }

        MemoryBudget budget = ThreadBudget;
        MemoryBudget.Scope admitted = budget.Begin(MemoryLimit);
        try
        {
            Arm(deleter, evaluator, transaction, budget);

            deleter.Execute(static _ => true);
            return Written(((DeleteOperator)deleter).RowsWritten);
        }
        finally
        {
            LastQueryMemory = budget.End(in admitted);
            if (handedOut)
                rented!.Return();
        }
    }

    /// <summary>
    /// A write that affects no row or one row reuses a shared, immutable result.
    /// </summary>
    private static QueryResult Written(long count) => count switch
    {
        0 => ZeroRowsAffected,
        1 => OneRowAffected,
        _ => new QueryResult(NoColumns, NoRows, count)
    };

    private static QueryResult ReturningResult(
        IReadOnlyList<CatalogColumn>? returning, IReadOnlyList<Row>? rows, long rowsAffected)
    {
        if (returning is null)
            return Written(rowsAffected);

        var names = new string[returning.Count];
        var types = new SqlType[returning.Count];
        for (int i = 0; i < returning.Count; i++)
            (names[i], types[i]) = (returning[i].Name, returning[i].Type);
        // A RETURNING list with no rows collected still yields its columns, with an empty row set.
        return new QueryResult(names, rows ?? NoRows, rowsAffected, types);
    }
}
