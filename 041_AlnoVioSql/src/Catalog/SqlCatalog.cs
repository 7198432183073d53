using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using AlnoVio.Indexing;
using AlnoVio.Primitives;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Types;
using AlnoVio.Sql.Syntax;
using AlnoVio.Values;
using ObjectId = AlnoVio.Primitives.ObjectId;
using PathId = AlnoVio.Primitives.PathId;
using SortDirection = AlnoVio.Sql.Ast.SortDirection;
using System.Collections.Concurrent;
namespace AlnoVio.Sql.Catalog;
/// <summary>
/// The catalog: the database's map of its own tables, columns and paths. Every persistent
/// name a statement uses is resolved into what the catalog knows about it.
/// </summary>
/// <remarks>
/// <para>
/// The catalog owns nothing durable. It keeps only in-memory objects, grouped by schema.
/// </para>
/// <para>
/// Every mutation of a table has to go through this class rather than through the
/// <see cref="CatalogTable"/> it hands out. The mutation bumps the schema version, and that
/// is what a prepared plan checks to know it is stale.
/// </para>
/// </remarks>
public sealed class SqlCatalog
{
    private long _schemaVersion;
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, CatalogObject>> _schemas
        = new(SqlKeywords.AsciiIgnoreCaseComparer.Instance);
    public IReadOnlyList<AccessRule> Permissions { get; private set; } = Array.Empty<AccessRule>();
    public SqlCatalog(PathDictionary paths, string defaultSchema = "dbo", long asOfTicks = 0)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentException.ThrowIfNullOrWhiteSpace(defaultSchema);
        Paths = paths;
        DefaultSchema = defaultSchema;
        AsOfTicks = asOfTicks;
    }
    /// <summary>The paths every table and column resolves to - the one fabric the whole engine shares.</summary>
    public PathDictionary Paths { get; }
    /// <summary>The schema a name with no schema in front of it means. Defaults to <c>dbo</c>.</summary>
    public string DefaultSchema { get; }
    /// <summary>
    /// The clock a read at this time runs on. Zero means the present.
    /// </summary>
    public long AsOfTicks { get; }
    /// <summary>
    /// Counts changes to authorisation, and nothing else. An execution session holds the version
    /// it cached its security with, so a change made by another session is noticed at the
    /// next statement rather than not seen at all.
    /// </summary>
    public long PermissionsVersion { get; private set; }
    /// <summary>
    /// Counts every change to the shape of the schema: a schema declared, an object added or
    /// removed. A plan records the version it compiled at and refuses to run once the schema
    /// has moved on.
    /// </summary>
    public long SchemaVersion => Interlocked.Read(ref _schemaVersion);
    /// <summary>
    /// Declares a schema so <c>CREATE TABLE hr.Staff</c> has somewhere to put itself. Declaring
    /// a schema that already exists changes nothing and returns <see langword="false"/>.
    /// </summary>
    public bool DeclareSchema(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        bool added = _schemas.TryAdd(name, new ConcurrentDictionary<string, CatalogObject>(SqlKeywords.AsciiIgnoreCaseComparer.Instance));
        // Only a newly declared schema bumps the version; declaring one again changes nothing.
        if (added) Interlocked.Increment(ref _schemaVersion);
        return added;
    }
    /// <summary>Every schema the catalog has - the ones a name with no schema in front of it may mean.</summary>
    public IReadOnlyCollection<string> Schemas => (IReadOnlyCollection<string>)_schemas.Keys;
    /// <summary>Puts an object in the catalog under its schema and name, replacing one already there.</summary>
    /// <remarks>
    /// This is the single place an object becomes visible to name resolution, and it is a catalog
    /// mutation: it bumps the schema version, so neither a statement prepared before this moment
    /// nor an ad-hoc plan cached from one resolves against the catalog as it now stands.
    /// </remarks>
    public void Add(CatalogObject obj)
    {
        ArgumentNullException.ThrowIfNull(obj);
        // A missing schema is created on the way, and an existing object with the same name is
        // replaced. The version is bumped in either case.
        _schemas.GetOrAdd(obj.Schema, _ => new ConcurrentDictionary<string, CatalogObject>(SqlKeywords.AsciiIgnoreCaseComparer.Instance))[obj.Name] = obj;
        Interlocked.Increment(ref _schemaVersion);
    }
    /// <summary>
    /// Removes an object from the catalog, taking every name resolution of it with it. The
    /// schema version is bumped, so a statement prepared while the object still existed is
    /// refused once it is gone.
    /// The object's storage is not reclaimed here.
    /// </summary>
    public bool Remove(CatalogObject obj)
    {
        ArgumentNullException.ThrowIfNull(obj);
        if (!_schemas.TryGetValue(obj.Schema, out ConcurrentDictionary<string, CatalogObject>? objects)
            || !objects.TryRemove(obj.Name, out _))
        {
            return false;
        }
        // A failed removal leaves the version unchanged, so cached plans stay valid.
        Interlocked.Increment(ref _schemaVersion);
        return true;
    }
    /// <summary>
    /// Bumps <see cref="PermissionsVersion"/> without replacing the permission list.
    /// </summary>
    public void BumpPermissionsVersion() => PermissionsVersion++;
    /// <summary>
    /// Replaces the whole permission list and bumps the version, so the change takes effect on
    /// the very next statement.
    /// </summary>
    public void SetPermissions(IReadOnlyList<AccessRule> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // The rules are copied, so changes the caller makes to its list later do not reach the
        // catalog.
        Permissions = [.. rules];
        BumpPermissionsVersion();
    }
    /// <summary>
    /// Resolves an object name to what it refers to, or to <see langword="null"/> when nothing by
    /// that name exists. The schema defaults to <see cref="DefaultSchema"/>.
    /// </summary>
    public bool TryResolve(ObjectName name, [NotNullWhen(true)] out CatalogObject? obj)
    {
        ArgumentNullException.ThrowIfNull(name);
        // An unqualified name resolves only in DefaultSchema, never in any other schema.
        string schema = name.Schema?.Value ?? DefaultSchema;
        obj = null;
        return _schemas.TryGetValue(schema, out ConcurrentDictionary<string, CatalogObject>? objects)
            && objects.TryGetValue(name.Name.Value, out obj);
    }
    public IEnumerable<CatalogObject> Objects => _schemas.Values.SelectMany(objects => objects.Values);
    /// <summary>
    /// This only builds the column. It does not attach it to the table or bump the schema version,
    /// and the definition's key, check, unique and reference settings are not applied here. The
    /// caller supplies the ordinal.
    /// </summary>
    public CatalogColumn DefineAddedColumn(CatalogTable table, ColumnDefinition column, int ordinal)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(column);
        return new CatalogColumn(
            column.Name.Value,
            PinPath(table.Schema, table.Name, column),
            ResolveType(column),
            ordinal,
            column.ComputedAs,
            column.IsPersisted,
            column.Default,
            column.IsIdentity,
            column.IdentitySeed,
            column.IdentityIncrement);
    }
    /// <summary>
    /// This builds the table without adding it to the catalog; making it visible is left to Add.
    /// </summary>
    public CatalogTable DefineTable(ObjectId id, CreateTableStatement statement)
    {
        ArgumentNullException.ThrowIfNull(statement);
        string schema = statement.Name.Schema?.Value ?? DefaultSchema;
        string name = statement.Name.Name.Value;
        List<CatalogColumn> columns = new();
        CatalogColumn? document = null;
        List<CatalogIndex> indexes = new();
        List<CatalogCheck> checks = new();
        List<CatalogForeignKey> references = new();
        List<(string Name, SortDirection Direction)> key = new();
        // A table may reference itself, so the references are gathered first and resolved
        // once this table's own columns and key are known.
        List<(string Constraint, List<string> Columns, ForeignKeyReference Written)> pending = new();
        foreach (TableElement element in statement.Elements)
        {
            switch (element)
            {
                case ColumnDefinition column:
                    // A column that says nothing about nullability is nullable, as ResolveType
                    // below shows.
                    SqlType type = ResolveType(column);
                    // A CHECK attached to a column is a single-column table check, and it is
                    // gathered with the table's own so the row path has one list of expressions
                    // to evaluate.
                    var defined = new CatalogColumn(column.Name.Value, PinPath(schema, name, column), type, columns.Count, column.ComputedAs, column.IsPersisted, column.Default, column.IsIdentity, column.IdentitySeed, column.IdentityIncrement);
                    columns.Add(defined);
                    ForeignKeyReference? reference = column.References;
                    // A column-level reference is named after the table and column. Column
                    // CustomerId on Orders gives FK_Orders_CustomerId.
                    if (reference is not null) pending.Add(($"FK_{name}_{column.Name.Value}", [column.Name.Value], reference));

                    if (column.IsPrimaryKey) key.Add((column.Name.Value, SortDirection.Ascending));
                    if (column.Check is not null) checks.Add(new CatalogCheck($"CK_{name}_{column.Name.Value}", column.Check));
                    // UNIQUE is a constraint like any other - the engine enforces it with an index.
                    if (column.IsUnique)
                        indexes.Add(new CatalogIndex($"UQ_{name}_{column.Name.Value}", [(column.Name.Value, SortDirection.Ascending)], IsUnique: true, IsPrimaryKey: false));
                    break;
                case DocumentColumnDefinition documentColumn:
                    // A document table has no columns of its own to name, so it gets one
                    // JSON column whose path is the table's qualified name.
                    document = new CatalogColumn(documentColumn.Name.Value, Paths.Intern($"{schema}.{name}.{documentColumn.Name.Value}"), SqlType.Json, columns.Count, null, false, null, false, 1, 1);
                    columns.Add(document);
                    break;
                case TableConstraint constraint:
                    switch (constraint.Kind)
                    {
                        case ConstraintKind.Check:
                            // The count includes the column-level checks gathered so far. After
                            // two column checks, an unnamed table CHECK on table T is CK_T_2.
                            string checkName = constraint.Name?.Value ?? $"CK_{name}_{checks.Count}";
                            checks.Add(new CatalogCheck(checkName, constraint.Condition!));
                            break;
                        case ConstraintKind.ForeignKey:
                            // The referencing end - the table, columns and constraint name are
                            // all this table's. The referenced end is resolved once the whole
                            // table has been read.
                            string referenceName = constraint.Name?.Value ?? $"FK_{name}_{pending.Count}";
                            var rc = constraint;
                            pending.Add((referenceName, rc.Columns.Select(c => c.Name.Value).ToList(), rc.References!));
                            break;
                        default:
                            // Every other constraint kind lands here. A primary key adds to the
                            // key in its written directions, and any kind that is not a primary
                            // key becomes a unique index.
                            if (constraint.Kind == ConstraintKind.PrimaryKey)
                            {
                                key.AddRange(constraint.Columns.Select(c => (c.Name.Value, c.Direction)));
                            }
                            else
                            {
                                string indexName = constraint.Name?.Value ?? $"UQ_{name}_{indexes.Count}";
                                var uc = constraint;
                                indexes.Add(new CatalogIndex(indexName, [.. uc.Columns.Select(c => (c.Name.Value, c.Direction))], IsUnique: true, IsPrimaryKey: false));
                            }
                            break;
                    }
                    break;
            }
        }
        // The primary key index goes in at position zero only after every element has been read,
        // because its columns can come from column flags and a table constraint alike, in the
        // order written. Unique indexes named from indexes.Count therefore never count it:
        // UNIQUE(a) written first is UQ_T_0 even when a primary key exists.
        if (key.Count > 0) indexes.Insert(0, new CatalogIndex($"PK_{name}", key, IsUnique: true, IsPrimaryKey: true));
        // References are resolved only here, after the key is complete, so a self-reference with
        // no columns named can mean this table's primary key.
        foreach (var deferred in pending)
        {
            var (constraint, columns2, written) = deferred;
            references.Add(Reference(id, schema, name, constraint, columns2, written, columns, key));
        }
        return new CatalogTable(
            id,
            schema,
            name,
            columns,
            document,
            indexes,
            checks,
            PolicyOf(statement.Options),
            references.Count > 0 ? references : null);
    }
    /// <summary>
    /// Resolves one reference: the columns it stands on and every path it reads, against the
    /// reference's columns matched by position.
    /// </summary>
    private CatalogForeignKey Reference(
        ObjectId id,
        string schema,
        string table,
        string constraint,
        IReadOnlyList<string> columns,
        ForeignKeyReference written,
        IReadOnlyList<CatalogColumn> declared,
        IReadOnlyList<(string Name, SortDirection Direction)> key)
    {
        var comparer = SqlKeywords.AsciiIgnoreCaseComparer.Instance;
        string referencedName = written.Object.Name.Value;
        // A table may reference itself. Only a schema that is absent or the one this table is
        // in can mean itself: `db.dbo.Node` from elsewhere is a reference to a different
        // object called Node, not to this one.
        bool self = comparer.Equals(referencedName, table)
            && (written.Object.Schema is not { } wanted || comparer.Equals(wanted.Value, schema));
        // Any other reference needs its target already in the catalog. The target is looked up by
        // name, and by schema too when one is written, and a match that is not a CatalogTable
        // fails the same way as no match at all.
        CatalogTable? referenced = self
            ? null
            : Objects.FirstOrDefault(o => comparer.Equals(o.Name, referencedName)
                && (written.Object.Schema is not { } target || comparer.Equals(o.Schema, target.Value))) as CatalogTable
                ?? throw new NotSupportedException(
                    $"'{schema}.{table}' references '{referencedName}', which does not exist. A " +
                    "reference is resolved where it is declared, so the referenced object has to be declared first.");
        // No columns named at the referenced end means the referenced primary key.
        List<string>? named = written.Columns.Count > 0
            ? written.Columns.Select(c => c.Value).ToList()
            : self
                ? key.Select(k => k.Name).ToList()
                : referenced!.PrimaryKey?.Columns.Select(c => c.Column).ToList();
        if (named is null || named.Count == 0)
            throw new NotSupportedException(
                $"'{schema}.{table}' references '{referencedName}' without naming columns, and " +
                $"'{referencedName}' has no primary key to mean.");
        IReadOnlyList<string> referencedColumns = named;
        // Columns pair by position, so (a, b) REFERENCES P(x, y) maps a to x and b to y. The names
        // are never matched to each other.
        if (columns.Count != referencedColumns.Count)
            throw new NotSupportedException(
                $"'{constraint}' names {columns.Count} column(s) on '{schema}.{table}' and " +
                $"{referencedColumns.Count} on '{referencedName}'. A reference matches its columns " +
                "positionally, so the two sides have to be the same length.");
        // The referencing side is always looked up in the columns declared by this statement,
        // whatever the reference points at.
        TryGetColumnBy own = (string name, out CatalogColumn? column) =>
        {
            column = declared.FirstOrDefault(c => SqlKeywords.AsciiIgnoreCaseComparer.Instance.Equals(c.Name, name));
            return column is not null;
        };
        // A self-reference resolves its referenced columns against the columns being declared,
        // because the CatalogTable for this table does not exist yet.
        TryGetColumnBy lookup = self
            ? own
            : referenced!.TryGetColumn;
        return new CatalogForeignKey(
            constraint,
            columns.Select(c => Resolve(schema, table, c, own)).ToArray(),
            self ? id : referenced!.Id,
            referencedColumns.Select(c => Resolve(schema, referencedName, c, lookup)).ToArray(),
            written.OnDelete);
    }
    private static PathId Resolve(string schema, string table, string column, TryGetColumnBy lookup)
    {
        if (!lookup(column, out CatalogColumn? found))
            throw new NotSupportedException($"'{schema}.{table}' has no column called '{column}' for a reference to name.");
        return found!.Path;
    }
    /// <summary>
    /// Refuses options that cannot be honoured. PARTITION KEY is recognised but refused: nothing
    /// here partitions, and accepting the option would say a distribution exists when none does.
    /// </summary>
    private static void Validate(IReadOnlyList<SqlOption>? options)
    {
        // Null options count as none written.
        foreach (SqlOption option in options ?? Array.Empty<SqlOption>())
        {
            // Option keys are compared after upper-casing, so "indexing policy" and "INDEXING
            // POLICY" are the same option.
            switch (option.Key.ToUpperInvariant())
            {
                case "INDEXING POLICY":
                    break;
                case "PARTITION KEY":
                    throw new NotSupportedException(
                        "PARTITION KEY is recognised but not implemented: this engine does not " +
                        "partition, and accepting the option would promise a distribution nothing " +
                        "provides. Remove it until partitioning exists.");
                default:
                    throw new NotSupportedException($"there is no option called {option.Key}");
            }
        }
    }
    /// <summary>
    /// Turns the INDEXING POLICY option into an <see cref="IndexingPolicy"/>, or nothing when the
    /// statement did not write one. Every setting has to be one the policy recognises: a misspelt
    /// mode or setting would otherwise pass as meaning nothing.
    /// </summary>
    private static IndexingPolicy? PolicyOf(IReadOnlyList<SqlOption>? options)
    {
        // Options are validated before the policy is looked for, so PARTITION KEY or an unknown
        // option throws even when no INDEXING POLICY is written.
        Validate(options);
        // Only the first INDEXING POLICY option is read. An empty or missing one gives no policy
        // at all, not a policy in the default mode.
        IReadOnlyList<SqlOption>? written = options?.FirstOrDefault(option => string.Equals(option.Key, "INDEXING POLICY", StringComparison.OrdinalIgnoreCase))?.Nested;
        if (written is null || written.Count == 0) return null;
        IndexingMode mode = IndexingMode.Consistent;
        var includes = new List<string>();
        var excludes = new List<string>();
        foreach (SqlOption setting in written)
        {
            // Text is null unless the value is a string literal. INCLUDE PATH or EXCLUDE PATH
            // written with any other value falls through to the default case and throws.
            string? text = (setting.Value as LiteralExpression)?.Value.TypeCode == ElvitiaTypeCode.Utf8 ? ((LiteralExpression)setting.Value!).Value.AsString : null;
            switch (setting.Key.ToUpperInvariant())
            {
                // MODE has to be written as a bare name, which parses as a column reference. A
                // quoted mode matches no case and throws.
                case "MODE" when setting.Value is ColumnReference column:
                    if (!Enum.TryParse(column.Name.Name.Value, ignoreCase: true, out IndexingMode chosen))
                        throw new NotSupportedException($"there is no indexing mode called {column.Name.Name.Value}");
                    mode = chosen;
                    break;
                case "INCLUDE PATH" when text is not null:
                    includes.Add(text);
                    break;
                case "EXCLUDE PATH" when text is not null:
                    excludes.Add(text);
                    break;
                default:
                    throw new NotSupportedException($"there is no indexing policy setting called {setting.Key}");
            }
        }
        // Empty path lists are passed as null, not as empty lists.
        return new IndexingPolicy(mode, includedPaths: includes.Count > 0 ? includes : null, excludedPaths: excludes.Count > 0 ? excludes : null);
    }
    public CatalogView DefineView(ObjectId id, CreateViewStatement statement)
    {
        ArgumentNullException.ThrowIfNull(statement);
        string schema = statement.Name.Schema?.Value ?? DefaultSchema;
        // No column names at all leaves the view's shape to its query. A named list fixes the
        // count and every declaration is variant.
        List<CatalogColumn> columns = [];
        // View columns get no path and the Variant type. A null column list leaves the list empty.
        if (statement.Columns is not null)
            for (int i = 0; i < statement.Columns.Count; i++)
                columns.Add(new CatalogColumn(statement.Columns[i].Value, default, SqlType.Variant, i, null, false, null, false, 1, 1));
        return new CatalogView(id, schema, statement.Name.Name.Value, columns, statement.Query);
    }
    public CatalogFunction DefineFunction(ObjectId id, CreateFunctionStatement statement)
    {
        ArgumentNullException.ThrowIfNull(statement);
        string schema = statement.Name.Schema?.Value ?? DefaultSchema;
        // An inline table-valued function has an empty statement body and is carried by its table
        // body alone.
        if (statement.IsInlineTableValued)
            return new CatalogFunction(
                id, schema, statement.Name.Name.Value,
                DefineParameters(statement.Parameters),
                ReturnType: null, Body: [], TableBody: statement.TableBody);
        if (statement.IsMultiStatementTableValued)
        {
            // The declared columns of the returned table variable, in order.
            var dynamicColumns = new List<CatalogColumn>(statement.ReturnTableColumns!.Count);
            for (int i = 0; i < statement.ReturnTableColumns.Count; i++)
            {
                TableVariableColumn declared = statement.ReturnTableColumns[i];
                dynamicColumns.Add(new CatalogColumn(
                    declared.Name.Value, default, TypeSystem.Resolve(declared.Type), i,
                    null, false, null, false, 1, 1));
            }
            return new CatalogFunction(
                id, schema, statement.Name.Name.Value,
                DefineParameters(statement.Parameters),
                ReturnType: null, Body: statement.Body,
                ReturnTableVariable: statement.ReturnTableVariable, ReturnTableColumns: dynamicColumns);
        }
        return new CatalogFunction(
            id,
            schema,
            statement.Name.Name.Value,
            DefineParameters(statement.Parameters),
            TypeSystem.Resolve(statement.ReturnType!),
            statement.Body);
    }
    public CatalogProcedure DefineProcedure(ObjectId id, CreateProcedureStatement statement)
    {
        ArgumentNullException.ThrowIfNull(statement);
        string schema = statement.Name.Schema?.Value ?? DefaultSchema;
        return new CatalogProcedure(id, schema, statement.Name.Name.Value, DefineParameters(statement.Parameters), statement.Body);
    }
    private static IReadOnlyList<CatalogParameter> DefineParameters(IReadOnlyList<RoutineParameter> parameters)
    {
        var resolved = new List<CatalogParameter>(parameters.Count);
        foreach (RoutineParameter parameter in parameters)
            resolved.Add(new CatalogParameter(parameter.Name, TypeSystem.Resolve(parameter.Type), parameter.Default));
        return resolved;
    }
    /// <summary>
    /// The path a column resolves to, interned into the shared fabric rather than allocated
    /// fresh. A computed column over a JSON path written as a string literal pins that very
    /// path; every other column pins <c>$.</c> followed by its name.
    /// </summary>
    private PathId PinPath(string schema, string table, ColumnDefinition column)
    {
        // Only a JSON access whose path is a string literal pins that literal. A column computed
        // over '$.address.city' interns "$.address.city", and a plain column Total interns
        // "$.Total".
        if (column.ComputedAs is JsonAccessExpression access
            && access.Path is LiteralExpression literal
            && literal.Value.TypeCode == ElvitiaTypeCode.Utf8)
            return Paths.Intern(literal.Value.AsString);
        return Paths.Intern("$." + column.Name.Value);
    }
    private static SqlType ResolveType(ColumnDefinition column) => TypeSystem.Resolve(column.Type, column.IsNullable ?? true);

    private delegate bool TryGetColumnBy(string name, out CatalogColumn? column);
}
