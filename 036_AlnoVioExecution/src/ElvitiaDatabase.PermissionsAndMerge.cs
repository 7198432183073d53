/*
 * Handles catalog changes and statement routing that need gating, persistence or rewriting before
 * they reach the engine: permission rules, truncate, schema and sequence creation, MERGE,
 * top-level IF batches, and the prefix tests that pick a path for raw SQL. Each definition change
 * checks the current principal through the engine's authorizer, when there is one, before touching
 * the catalog. Changes are applied to the in-memory catalog and then saved in a snapshot
 * transaction, followed by RecordCatalogRoot after commit. MERGE and IF batches are turned back
 * into SQL text with SqlWriter and run statement by statement through the engine, adding up the
 * rows affected.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;
using AlnoVio.Sql.Types;
using AlnoVio.Primitives;
using AlnoVio.Transactions;
using AlnoVio.Values;
using AlnoVio.Indexing;

#pragma warning disable CS1591

namespace AlnoVio.Execution;

public sealed partial class ElvitiaDatabase : IAsyncDisposable
{
    /// <summary>
    /// Removes the permission rules tied to a dropped object and saves the shortened list in the
    /// caller's transaction, not a new one. Only Object-scope rules whose target equals the dropped
    /// qualified name, ignoring case, are removed. Schema, collection and database rules stay even
    /// when their target text matches.
    /// </summary>
    private void ReleasePermissionsFor(AlnoVio.Sql.Catalog.CatalogObject dropped, AlnoVio.Transactions.ElvitiaTransaction transaction, CatalogStore store)
    {
        // With no rules at all there is nothing to filter, so no write is made.
        if (Catalog.Permissions.Count == 0) return;
        var kept = Catalog.Permissions
            .Where(rule => rule.Scope != AlnoVio.Sql.Catalog.SecurityScope.Object
                || !string.Equals(rule.Target, dropped.QualifiedName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // An equal count means no rule named the object, so the catalog and store are left as they
        // were.
        if (kept.Count == Catalog.Permissions.Count) return;
        Catalog.SetPermissions(kept);
        store.SavePermissions(transaction, kept);
    }
    /// <summary>
    /// Replaces a table with a copy of its definition under a new id rather than deleting its rows.
    /// Referencing foreign keys block it.
    /// </summary>
    private void TruncateUnderGate(TruncateStatement statement)
    {
        if (!(Catalog.TryResolve(statement.Name, out var target) && target is CatalogTable table))
            throw new InvalidOperationException($"there is no table or collection called '{statement.Name}' to truncate");
        // The check runs before the foreign-key scan, so a caller without ALTER gets the privilege
        // error even when referrers exist.
        DemandAlter(table);

        // Scans every table's foreign keys for the target's id. A table with a null ForeignKeys
        // list counts as having none.
        var referrers = Catalog.Objects.OfType<CatalogTable>()
            .Where(o => (o.ForeignKeys ?? []).Any(fk => fk.ReferencedObject == table.Id)).ToList();
        if (referrers.Count > 0)
            throw new InvalidOperationException(
                $"'{table.QualifiedName}' cannot be truncated: '{referrers[0].QualifiedName}' references it " +
                $"through '{(referrers[0].ForeignKeys ?? []).First(fk => fk.ReferencedObject == table.Id).Name}'. A truncate replaces the object, so a reference to it " +
                "would point at one that has been dropped -- and the rows the child depends on would be gone with no check having run. DELETE FROM enforces those references.");

        // The replacement is an empty copy of the definition under a new id.
        var clean = table with { Id = new ObjectId(_nextObjectId++) };
        // Permissions are kept because object rules are keyed by qualified name, and the
        // replacement keeps that name, so existing grants still match it.
        DropObject(table, releasePermissions: false);
        Catalog.Add(clean);
        // Storage is built only after the replacement is in the catalog.
        BuildStorageFor(clean);

        // Carry the table's checks and defaults over to the replacement.
        Engine.Checks.Adopt(table, clean);
        // Checks and defaults are moved from the old object to the new one only after the old one
        // is dropped and the new one is registered.
        Engine.Defaults.Adopt(table, clean);
    }
    private void CreateSchemaUnderGate(CreateSchemaStatement statement)
    {
        // The schema name serves as both the schema and the object name of the probe, so the check
        // is ALTER on that schema.
        DemandCreate(statement.Name.Value, statement.Name.Value);
        // DeclareSchema returns false when the schema already exists. With IF NOT EXISTS that is
        // not an error, and the schema list is still saved.
        if (!Catalog.DeclareSchema(statement.Name.Value) && !statement.IfNotExists)
            throw new InvalidOperationException($"there is already a schema called '{statement.Name.Value}'");
        using var transaction = Transactions.BeginTransaction(ElvitiaIsolationLevel.Snapshot);
        // The whole schema list is written, not just the new name.
        CatalogHeap(transaction).SaveSchemas(transaction, Catalog.Schemas);
        transaction.Commit();
        RecordCatalogRoot();
    }
    /// <summary>
    /// Throws when the authorizer reports ALTER as missing on the object. With no authorizer, every
    /// change is allowed.
    /// </summary>
    private void DemandAlter(CatalogObject target)
    {
        var authorizer = Engine.Authorizer;
        if (authorizer is null) return;
        // Check returns the privileges still missing, so any non-empty result means refusal.
        if (authorizer.Check(Engine.CurrentPrincipal, new[] { new RequiredPrivilege(target, PrivilegeFlags.Alter) }).Count > 0)
            throw new InvalidOperationException($"'{Engine.CurrentPrincipal}' may not change the definition of '{target.QualifiedName}': ALTER is required");
    }
    /// <summary>
    /// Same pattern as DemandAlter, but for SELECT.
    /// </summary>
    private void DemandSelect(CatalogObject target)
    {
        var authorizer = Engine.Authorizer;
        if (authorizer is null) return;
        var missing = authorizer.Check(Engine.CurrentPrincipal,
            new[] { new RequiredPrivilege(target, PrivilegeFlags.Select) });
        if (missing.Count > 0)
            throw new InvalidOperationException($"'{Engine.CurrentPrincipal}' may not read '{target.QualifiedName}': SELECT is required");
    }
    /// <summary>
    /// Asks for a privilege on a schema by handing the authorizer a table-shaped probe located in
    /// it. The privilege defaults to ALTER.
    /// </summary>
    private void DemandCreate(string schema, string what, PrivilegeFlags privileges = PrivilegeFlags.Alter)
    {
        var authorizer = Engine.Authorizer;
        if (authorizer is null) return;
        // The privilege applies to the schema; a throwaway resolvable against it is all the
        // authorizer needs to find it.
        var probe = new CatalogTable(ObjectId.None, schema, what, Array.Empty<CatalogColumn>(), null,
            Array.Empty<CatalogIndex>(), Array.Empty<CatalogCheck>(), null, null, null);
        if (authorizer.Check(Engine.CurrentPrincipal, new[] { new RequiredPrivilege(probe, privileges) }).Count > 0)
            throw new InvalidOperationException($"'{Engine.CurrentPrincipal}' may not create '{what}' in schema '{schema}': {privileges} on the schema is required");
    }
    /// <summary>
    /// Applies GRANT, DENY or REVOKE to a working copy of the rules, then stores the whole list at
    /// once.
    /// </summary>
    private void PermissionUnderGate(PermissionStatement statement)
    {
        DemandGrantRight();

        // The scope and target are worked out once and shared by every principal in the statement.
        var (scope, target) = ScopeOf(statement);
        // Every named privilege is expanded and OR-ed into one mask. For example, GRANT SELECT,
        // INSERT TO a, b adds two rules, each carrying both bits.
        PrivilegeFlags flags = 0;
        foreach (var privilege in statement.Privileges)
            flags |= PrivilegeMacros.Expand(privilege);

        // Editing a copy keeps the catalog's current rules untouched until SaveRules replaces
        // them.
        var rules = new List<AccessRule>(Catalog.Permissions);
        foreach (var principal in statement.Principals)
        {
            // The privilege mask plays no part in a revoke. Every non-deny rule for that principal
            // on the same scope and target is removed, whatever privileges it holds.
            if (statement.Action == PermissionAction.Revoke)
            {
                // A revoke withdraws the principal's grants on exactly this scope and target;
                // a DENY stands. Principals are compared without regard to ASCII case, targets
                // without regard to case.
                rules.RemoveAll(rule => !rule.IsDeny
                    && rule.Scope == scope
                    && SqlKeywords.AsciiIgnoreCaseComparer.Instance.Equals(rule.Principal, principal.Value)
                    && string.Equals(rule.Target, target, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                // A grant is appended even if an identical rule is already present.
                rules.Add(new AccessRule(principal.Value, scope, target, flags, statement.Action == PermissionAction.Deny));
            }
        }
        SaveRules(rules);
    }
    /// <summary>
    /// Sets the in-memory rules first, then writes the same list in its own snapshot transaction
    /// and records the catalog root after commit.
    /// </summary>
    private void SaveRules(IReadOnlyList<AccessRule> rules)
    {
        Catalog.SetPermissions(rules);
        using var transaction = Transactions.BeginTransaction(ElvitiaIsolationLevel.Snapshot);
        CatalogHeap(transaction).SavePermissions(transaction, rules);
        transaction.Commit();
        RecordCatalogRoot();
    }
    /// <summary>
    /// Maps a permission statement's target to a scope and a target string.
    /// </summary>
    private (SecurityScope Scope, string Target) ScopeOf(PermissionStatement statement)
    {
        // A database-wide statement has no target, so the target is null.
        if (statement.Target is null)
            return (SecurityScope.Database, null!);
        // Schema and collection targets use the bare name as written, without catalog resolution.
        if (statement.TargetKind is ObjectKind.Schema)
            return (SecurityScope.Schema, statement.Target.Name.Value);
        if (statement.TargetKind is ObjectKind.Collection)
            return (SecurityScope.Collection, statement.Target.Name.Value);
        // Object targets must resolve. The qualified name is stored, which is the same form
        // ReleasePermissionsFor matches against when the object is dropped.
        if (!Catalog.TryResolve(statement.Target, out var target))
            throw new InvalidOperationException($"there is nothing called '{statement.Target.Name.Value}' to name in a permission statement");
        return (SecurityScope.Object, target.QualifiedName);
    }
    // Who may change permissions at all: with a catalog authorizer, only a principal it lets
    // grant; any other authorizer leaves the gate open.
    private void DemandGrantRight()
    {
        if (Engine.Authorizer is not CatalogAuthorizer catalog) return;
        // This refusal raises UnauthorizedAccessException. The other privilege checks in this
        // class raise InvalidOperationException.
        if (!catalog.MayGrant(Engine.CurrentPrincipal))
            throw new UnauthorizedAccessException($"'{Engine.CurrentPrincipal}' may not change permissions: it holds no GRANT on this database");
    }
    // The transaction is opened only when none is in flight, so a MERGE run from inside
    // BEGIN ... COMMIT runs in the ambient one instead of opening a second.
    private QueryResult ExecuteMerge(string sql)
    {
        // The text must parse as a single MERGE. Any other statement type is refused by name.
        Statement statement = AlnoVio.Sql.Syntax.SqlParser.ParseStatement(sql);
        if (statement is not MergeStatement merge)
            throw new InvalidOperationException($"{statement.GetType().Name} is not a MERGE");

        // The ambient transaction is read into a local once, so the null test and the use see the
        // same value.
        var ambient = _ambient;
        if (ambient is not null)
            return new QueryResult(Array.Empty<string>(), Array.Empty<Row>(), RunMerge(merge, ambient), null);

        // If RunMerge throws, Commit is never reached and the transaction is disposed uncommitted.
        using var transaction = Transactions.BeginTransaction(ElvitiaIsolationLevel.Snapshot);
        long affected = RunMerge(merge, transaction);
        transaction.Commit();
        return new QueryResult(Array.Empty<string>(), Array.Empty<Row>(), affected, null);
    }
    /// <summary>
    /// Chooses between the classifying plan and a plain rewrite into ordinary statements. The
    /// rewrite reports null parts and an explanation when it cannot express the MERGE.
    /// </summary>
    private long RunMerge(MergeStatement merge, ElvitiaTransaction transaction, IReadOnlyDictionary<string, ElvitiaValue>? parameters = null)
    {
        if (MergeRewriter.NeedsClassification(merge))
            return RunClassifyingMerge(merge, transaction, parameters);

        var parts = MergeRewriter.Rewrite(merge, out var unsupported);
        if (parts is null)
            throw new NotSupportedException(unsupported);
        return Run(parts, transaction, parameters);
    }
    // A MERGE whose insert depends on which source rows have a target partner: evaluate the
    // source once, run the target-side statements, then insert the captured source rows as
    // literal values.
    private long RunClassifyingMerge(MergeStatement merge, ElvitiaTransaction transaction, IReadOnlyDictionary<string, ElvitiaValue>? parameters = null)
    {
        // The plan comes in three pieces: statements to run before reading the source, statements
        // to run after it, and an INSERT fed by a query.
        if (!MergeRewriter.TryPlanClassifying(merge, out var before, out var after, out var insert, out var unsupported))
            throw new NotSupportedException(unsupported);

        long affected = Run(before, transaction, parameters);

        // Only an INSERT ... SELECT can be split off this way, because its query is what gets run
        // ahead of time.
        SelectStatement sourceQuery = insert.Source is QueryInsertSource fromQuery && fromQuery.Query is not null
            ? new SelectStatement(insert.Span, fromQuery.Query, null, null, null)
            : throw new InvalidOperationException("a classifying merge insert must be INSERT … SELECT, not VALUES");
        // The source is read after the before statements but ahead of the after statements. Its
        // rows therefore reflect the first group of changes and are fixed before the second group
        // runs.
        QueryResult source = Engine.Execute(SqlWriter.Write(sourceQuery), transaction, parameters);
        foreach (Statement statement in after)
            affected += Engine.Execute(SqlWriter.Write(statement), transaction, parameters).RowsAffected;
        // With no source rows, no INSERT is issued at all.
        if (source.Rows.Count == 0)
            return affected;

        // Each captured row becomes a literal tuple. For example, source rows (1,'a') and (2,'b')
        // become VALUES (1,'a'), (2,'b') under the original target and column list.
        var rows = new List<IReadOnlyList<Expression>>(source.Rows.Count);
        foreach (Row row in source.Rows)
        {
            var values = new Expression[row.Length];
            for (int i = 0; i < row.Length; i++)
                values[i] = new LiteralExpression(insert.Span, row[i]);
            rows.Add(values);
        }
        InsertStatement reduced = new(insert.Span, insert.Target, insert.Columns,
            new ValuesInsertSource(insert.Span, rows), null);
        affected += Engine.Execute(SqlWriter.Write(reduced), transaction, parameters).RowsAffected;
        return affected;
    }
    /// <summary>
    /// Runs each statement as SQL text in the given transaction and returns the sum of their
    /// affected-row counts. An empty list returns 0.
    /// </summary>
    private long Run(IReadOnlyList<Statement> statements, ElvitiaTransaction transaction, IReadOnlyDictionary<string, ElvitiaValue>? parameters = null)
    {
        long affected = 0;
        foreach (var statement in statements)
            affected += Engine.Execute(SqlWriter.Write(statement), transaction, parameters).RowsAffected;
        return affected;
    }
    /// <summary>
    /// Matches text whose first non-blank characters are IF, ignoring case. Text that opens with IF
    /// EXISTS is left to other paths.
    /// </summary>
    private static bool IsConditionalBatch(string sql)
    {
        ReadOnlySpan<char> trimmed = sql.AsSpan().TrimStart();
        return trimmed.StartsWith("IF", StringComparison.OrdinalIgnoreCase) &&
               !trimmed.StartsWith("IF EXISTS", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Runs only the chosen branch of a top-level IF. A parsed BEGIN TRANSACTION is accepted but
    /// yields an empty result.
    /// </summary>
    private QueryResult ExecuteConditionalBatch(string sql)
    {
        AlnoVio.Sql.Ast.Statement batch = ParseStatement(sql);
        if (batch is not AlnoVio.Sql.Ast.IfStatement &&
            batch is not AlnoVio.Sql.Ast.BeginTransactionStatement)
            throw new InvalidOperationException("expected a top-level IF batch, parsed " + batch.GetType().Name);
        if (batch is AlnoVio.Sql.Ast.IfStatement ifStatement)
        {
            bool branch = EvaluateIfCondition(ifStatement.Condition);
            var statements = branch ? ifStatement.Then : ifStatement.Else;
            // An empty or absent branch, such as a false condition with no ELSE, returns zero rows
            // affected.
            if (statements is null || statements.Count == 0)
                return new QueryResult(Array.Empty<string>(), Array.Empty<Row>(), 0, null);

            QueryResult result = new(Array.Empty<string>(), Array.Empty<Row>(), 0, null);
            long total = 0;
            foreach (AlnoVio.Sql.Ast.Statement child in statements)
            {
                // Each child goes back through Execute as its own SQL text, so it takes the same
                // routing as any top-level statement.
                result = Execute(AlnoVio.Sql.Ast.SqlWriter.Write(child));
                total += result.RowsAffected;
            }
            // The last child's result is returned with the summed count. For example, children
            // affecting 3 and then 2 rows give the last result with RowsAffected 5.
            return result with { RowsAffected = total };
        }
        return new QueryResult(Array.Empty<string>(), Array.Empty<Row>(), 0, null);
    }
    private bool EvaluateIfCondition(AlnoVio.Sql.Ast.Expression condition)
    {
        // Probe through the ordinary query path rather than evaluating in isolation: a condition
        // may reference tables and aggregates, both of which need the engine's binder and catalog.
        string probe = "SELECT CASE WHEN (" + AlnoVio.Sql.Ast.SqlWriter.Write(condition) + ") THEN 1 ELSE 0 END";
        QueryResult result = Query(probe);
        // A probe that yields no row counts as false.
        if (result.Count == 0)
            return false;
        ElvitiaValue value = result[0, 0];
        // Only a non-zero Int64 counts as true. The CASE yields 1 or 0, so any other type is
        // treated as false.
        return value.TypeCode == ElvitiaTypeCode.Int64 && value.AsInt64 != 0;
    }
    private void CreateSequenceUnderGate(AlnoVio.Sql.Ast.CreateSequenceStatement sequence)
    {
        // An unqualified sequence name falls into the catalog's default schema.
        string schema = sequence.Name.Schema?.Value ?? Catalog.DefaultSchema;
        string name = sequence.Name.Name.Value;
        DemandCreate(schema, name);
        string key = SequenceKey(schema, name);
        // Duplicates are detected through the engine's identity registry, not the catalog.
        if (Engine.Identities.IsRegistered(key))
            throw new InvalidOperationException($"there is already a sequence called '{schema}.{name}'");

        // The stored next value starts equal to the start value.
        var record = new CatalogSequence(new ObjectId(_nextObjectId++), schema, name,
            sequence.StartWith, sequence.IncrementBy, sequence.StartWith);
        Catalog.Add(record);
        Engine.Identities.RegisterSequence(key, sequence.StartWith, sequence.IncrementBy, null);

        // The catalog record and registry entry already exist at this point. If persisting fails,
        // both are withdrawn before the exception continues.
        try
        {
            using var transaction = Transactions.BeginTransaction(ElvitiaIsolationLevel.Snapshot);
            Persist(transaction, new CatalogEntry(record, PageId.None, new Dictionary<string, PageId>(), default));
            transaction.Commit();
            RecordCatalogRoot();
        }
        catch
        {
            Catalog.Remove(record);
            Engine.Identities.TryDropSequence(key);
            throw;
        }
    }
    /// <summary>
    /// For example, schema s and name n give the key "seq:s.n".
    /// </summary>
    private static string SequenceKey(string schema, string name) =>
        "seq:" + schema + "." + name;
    // Durability after use: the counter lives in the engine registry, so without this a
    // reopened database would reissue numbers already handed out.
    private void PersistSequenceNext(string schema, string name, long nextValue)
    {
        // The sequence is looked up through the same name resolution as any catalog object, using
        // a two-part name.
        ObjectName spelled = new(default, [new NamePart(schema, false), new NamePart(name, false)]);
        if (!Catalog.TryResolve(spelled, out CatalogObject target) || target is not CatalogSequence existing)
            return;                                      // dropped while the number was out -- the value is retired
        // The record is replaced rather than edited. A with-copy carries the new value, and the
        // old entry is removed before the copy is added.
        CatalogSequence updated = existing with { NextValue = nextValue };
        // A persistence failure propagates.
        Catalog.Remove(existing);
        Catalog.Add(updated);
        using var transaction = Transactions.BeginTransaction(ElvitiaIsolationLevel.Snapshot);
        Persist(transaction, new CatalogEntry(updated, PageId.None,
            new Dictionary<string, PageId>(), default));
        transaction.Commit();
        RecordCatalogRoot();
    }
    /// <summary>
    /// Matches any text whose first non-blank characters begin with one of these keywords, ignoring
    /// case.
    /// </summary>
    private static bool IsSchemaStatement(string sql)
    {
        ReadOnlySpan<char> trimmed = sql.AsSpan().TrimStart();
        return trimmed.StartsWith("CREATE", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("DROP", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("ALTER", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("TRUNCATE", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("GRANT", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("REVOKE", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("DENY", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("RESTORE", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Requires a word boundary after the keyword. For example, "EXEC dbo.p" and "EXECUTE" match,
    /// while "EXECUTES" fails because the character after EXECUTE is a letter, and "EXECUTOR" fails
    /// because the character after EXEC is a letter.
    /// </summary>
    private static bool IsExecuteStatement(string sql)
    {
        ReadOnlySpan<char> trimmed = sql.AsSpan().TrimStart();
        if (trimmed.StartsWith("EXECUTE", StringComparison.OrdinalIgnoreCase))
            return trimmed.Length == 7 || !char.IsLetterOrDigit(trimmed[7]);
        return trimmed.StartsWith("EXEC", StringComparison.OrdinalIgnoreCase)
            && (trimmed.Length == 4 || !char.IsLetterOrDigit(trimmed[4]));
    }
}
