/*
 * Converts catalog entries (tables and collections, views, functions, procedures and sequences) to
 * and from ElvitiaValue documents whose members are keyed by system PathIds, and also builds and
 * reads three special records: the path snapshot, the permission rules and the schema names.
 * Encode writes a few common members, then picks kind-specific members by the runtime type of the
 * object and hands nested parts to private encoders. Decode reads the same members back and
 * branches on the stored kind number. Expressions, view bodies and routine bodies are kept as SQL
 * text through SqlWriter and are parsed again with SqlParser when read. Every read goes through
 * Required or Optional, which scan the document's members for a key.
 */
using AlnoVio.Indexing;
using AlnoVio.Primitives;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Syntax;
using AlnoVio.Sql.Types;
using AlnoVio.Values;
using SortDirection = AlnoVio.Sql.Ast.SortDirection;

namespace AlnoVio.Sql.Catalog;

/// <summary>
/// Turns catalog entries into documents, and back.
/// </summary>
public static class CatalogCodec
{
    /// <summary>
    /// Member keys shared by every catalog document. One key can serve at several nesting levels:
    /// Name labels an entry, a column, an index, a check, a parameter and a dropped index, and
    /// Direction holds both an index column's sort order and a foreign key's delete action. Each
    /// Encode helper and its Decode partner must use the same key.
    /// </summary>
    private static readonly PathId Kind = PathDictionary.SystemPath("$kind");
    private static readonly PathId Id = PathDictionary.SystemPath("$id");
    private static readonly PathId Schema = PathDictionary.SystemPath("$schema");
    private static readonly PathId Name = PathDictionary.SystemPath("$name");
    private static readonly PathId FirstPage = PathDictionary.SystemPath("$firstPage");
    private static readonly PathId Columns = PathDictionary.SystemPath("$columns");
    private static readonly PathId Indexes = PathDictionary.SystemPath("$indexes");
    private static readonly PathId Checks = PathDictionary.SystemPath("$checks");
    private static readonly PathId DocumentColumn = PathDictionary.SystemPath("$documentColumn");
    private static readonly PathId IsPinned = PathDictionary.SystemPath("$isPinned");
    private static readonly PathId DroppedIndexes = PathDictionary.SystemPath("$droppedIndexes");
    private static readonly PathId RetiredColumns = PathDictionary.SystemPath("$retiredColumns");
    private static readonly PathId Permissions = PathDictionary.SystemPath("$permissions");
    private static readonly PathId Schemas = PathDictionary.SystemPath("$schemas");
    private static readonly PathId RulePrincipal = PathDictionary.SystemPath("$principal");
    private static readonly PathId RuleScope = PathDictionary.SystemPath("$scope");
    private static readonly PathId RuleTarget = PathDictionary.SystemPath("$target2");
    private static readonly PathId RulePrivileges = PathDictionary.SystemPath("$privileges");
    private static readonly PathId RuleIsDeny = PathDictionary.SystemPath("$isDeny");
    private static readonly PathId Path = PathDictionary.SystemPath("$path");
    private static readonly PathId Type = PathDictionary.SystemPath("$type");
    private static readonly PathId Ordinal = PathDictionary.SystemPath("$ordinal");
    private static readonly PathId ComputedAs = PathDictionary.SystemPath("$computedAs");
    private static readonly PathId IsPersisted = PathDictionary.SystemPath("$isPersisted");
    private static readonly PathId Default = PathDictionary.SystemPath("$default");
    private static readonly PathId IsIdentity = PathDictionary.SystemPath("$isIdentity");
    /// <summary>
    /// Identity columns and sequences share these two keys: a sequence stores StartWith and
    /// IncrementBy here, next to SequenceNext.
    /// </summary>
    private static readonly PathId IdentitySeed = PathDictionary.SystemPath("$identitySeed");
    private static readonly PathId IdentityIncrement = PathDictionary.SystemPath("$identityIncrement");
    private static readonly PathId SequenceNext = PathDictionary.SystemPath("$sequenceNext");
    private static readonly PathId IsUnique = PathDictionary.SystemPath("$isUnique");
    private static readonly PathId IsPrimaryKey = PathDictionary.SystemPath("$isPrimaryKey");
    private static readonly PathId Root = PathDictionary.SystemPath("$root");
    private static readonly PathId IndexingPolicy = PathDictionary.SystemPath("$indexingPolicy");
    private static readonly PathId ForeignKeys = PathDictionary.SystemPath("$foreignKeys");
    private static readonly PathId ReferencedObject = PathDictionary.SystemPath("$referencedObject");
    private static readonly PathId ReferencedColumns = PathDictionary.SystemPath("$referencedColumns");
    private static readonly PathId Mode = PathDictionary.SystemPath("$mode");
    private static readonly PathId IncludePaths = PathDictionary.SystemPath("$includePaths");
    private static readonly PathId ExcludePaths = PathDictionary.SystemPath("$excludePaths");
    private static readonly PathId Direction = PathDictionary.SystemPath("$direction");
    private static readonly PathId Condition = PathDictionary.SystemPath("$condition");
    private static readonly PathId Body = PathDictionary.SystemPath("$body");
    /// <summary>
    /// Paths is both the member that holds the snapshot array and the marker IsPathSnapshot looks
    /// for, and SnapshotPath exposes it.
    /// </summary>
    private static readonly PathId Paths = PathDictionary.SystemPath("$paths");
    private static readonly PathId TypeKind = PathDictionary.SystemPath("$typeKind");
    private static readonly PathId IsNullable = PathDictionary.SystemPath("$isNullable");
    private static readonly PathId MaxLength = PathDictionary.SystemPath("$maxLength");
    private static readonly PathId Precision = PathDictionary.SystemPath("$precision");
    private static readonly PathId Scale = PathDictionary.SystemPath("$scale");
    private static readonly PathId Dimensions = PathDictionary.SystemPath("$dimensions");
    private static readonly PathId Collation = PathDictionary.SystemPath("$collation");
    private static readonly PathId DroppedBy = PathDictionary.SystemPath("$droppedBy");
    private static readonly PathId Parameters = PathDictionary.SystemPath("$parameters");
    private static readonly PathId ReturnType = PathDictionary.SystemPath("$returnType");
    private static readonly PathId ReturnTableVariable = PathDictionary.SystemPath("$returnTableVariable");
    private static readonly PathId ReturnTableColumns = PathDictionary.SystemPath("$returnTableColumns");

    /// <summary>
    /// Where a catalog record keeps its object id.
    /// </summary>
    public static PathId ObjectIdPath => Id;

    /// <summary>
    /// Where the path dictionary's snapshot is cataloged.
    /// </summary>
    public static PathId SnapshotPath => Paths;

    /// <summary>
    /// Builds the entry's document. Kind, Id, Schema, Name and FirstPage are always written,
    /// DroppedBy only when the entry is dropped, and the remaining members depend on the object's
    /// runtime type. Throws for a null entry, an external function, or an object type with no case
    /// below.
    /// </summary>
    public static ElvitiaValue Encode(CatalogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        var members = new List<KeyValuePair<PathId, ElvitiaValue>>
        {
            Member(Kind, (long)entry.Object.Kind),
            Member(Id, entry.Object.Id.Value),
            Member(Schema, entry.Object.Schema),
            Member(Name, entry.Object.Name),
            Member(FirstPage, entry.FirstPage.Value),
        };

        // A live entry has no DroppedBy member, and Decode reads that absence as Xid.Invalid, so
        // leaving it out is what marks the entry live.
        if (entry.IsDropped)
        {
            members.Add(Member(DroppedBy, (long)entry.DroppedBy.Value));
        }

        // Decode rebuilds both the Table and the Collection kinds as CatalogTable, so this one
        // case must write everything either kind needs.
        switch (entry.Object)
        {
            case CatalogTable table:
                members.Add(Member(Columns, EncodeColumns(table.Columns)));
                // Index roots belong to the entry, not the table, and are merged into each index
                // element here. An index with no recorded root is written with PageId.None.
                members.Add(Member(Indexes, EncodeIndexes(table.Indexes, entry.IndexRoots)));
                members.Add(Member(Checks, EncodeChecks(table.Checks)));
                // These optional lists are written only when they are non-empty, and Decode passes
                // null when the member is missing. An empty list therefore comes back as null
                // after a round trip, while Columns, Indexes and Checks are always written and
                // come back as lists.
                if (entry.Debts is { Count: > 0 } debts)
                {
                    members.Add(Member(DroppedIndexes, EncodeDroppedIndexes(debts)));
                }

                if (table.Retired is { Count: > 0 } retired)
                {
                    members.Add(Member(RetiredColumns, EncodeColumns(retired)));
                }

                if (table.IndexingPolicy is { } indexingPolicy)
                {
                    members.Add(Member(IndexingPolicy, EncodePolicy(indexingPolicy)));
                }

                if (table.ForeignKeys is { Count: > 0 } foreignKeys)
                {
                    members.Add(Member(ForeignKeys, EncodeForeignKeys(foreignKeys)));
                }

                if (table.DocumentColumn is { } documentColumn)
                {
                    // Only the column's name is stored. Decode finds it again among the decoded
                    // columns with Single, which throws unless exactly one column has that exact
                    // name.
                    members.Add(Member(DocumentColumn, documentColumn.Name));
                }

                break;
            case CatalogView view:
                // A view stores its output columns and its query as SQL text. Decode parses the
                // text again through ParseQuery, which accepts only a SELECT statement.
                members.Add(Member(Columns, EncodeColumns(view.Columns)));
                members.Add(Member(Body, SqlWriter.Write(view.Body)));
                break;
            case CatalogFunction function:
                // A binary routine has no source to store. Its alias, library, and name live
                // in the UDF directory only (it is never catalogued), so this branch is
                // reachable only for scalar, inline TVF, and multi statement TVF.
                if (function.IsExternal)
                {
                    throw new InvalidOperationException(
                        $"binary UDF '{function.QualifiedName}' is ephemeral and cannot be stored in the catalog heap — remove it from the UDF directory rather than persisting it");
                }

                // Routines and sequences write an empty Columns array because Decode requires
                // Columns for every kind before it branches.
                members.Add(Member(Columns, EncodeColumns([])));
                members.Add(Member(Parameters, EncodeParameters(function.Parameters)));
                // Which members are written here decides how Decode tells the three shapes apart.
                // A ReturnType member marks a scalar function, a ReturnTableVariable member marks
                // a multi statement TVF, and a record with neither is an inline TVF. The
                // null-forgiving operators rely on each shape's flag implying that its members are
                // set.
                if (function.IsInlineTableValued)
                {
                    // An inline TVF keeps only its query text, with no return type and no
                    // statement body.
                    members.Add(Member(Body, SqlWriter.Write(function.TableBody!)));
                }
                else if (function.IsMultiStatementTableValued)
                {
                    members.Add(Member(ReturnTableVariable, function.ReturnTableVariable!));
                    members.Add(Member(ReturnTableColumns, EncodeColumns(function.ReturnTableColumns!)));
                    // The statement list is written as one script text by EncodeProcedureBody, and
                    // ParseProcedureBody reads it back.
                    members.Add(Member(Body, EncodeProcedureBody(function.Body)));
                }
                else
                {
                    members.Add(Member(ReturnType, EncodeType(function.ReturnType!.Value)));
                    members.Add(Member(Body, EncodeProcedureBody(function.Body)));
                }

                break;
            case CatalogProcedure procedure:
                members.Add(Member(Columns, EncodeColumns([])));
                members.Add(Member(Parameters, EncodeParameters(procedure.Parameters)));
                members.Add(Member(Body, EncodeProcedureBody(procedure.Body)));
                break;
            case CatalogSequence sequence:
                members.Add(Member(Columns, EncodeColumns([])));
                // NextValue is stored together with the start and increment, so a decoded sequence
                // continues from where it left off.
                members.Add(Member(IdentitySeed, sequence.StartWith));
                members.Add(Member(IdentityIncrement, sequence.IncrementBy));
                members.Add(Member(SequenceNext, sequence.NextValue));
                break;
            default:
                // Unsupported object types fail here, before any document is returned.
                throw new NotSupportedException(
                    $"'{entry.Object.QualifiedName}' is a {entry.Object.Kind}, which the catalog cannot store yet");
        }

        // Members keep the order they were added in. Optional returns the first match, so a key
        // must appear only once per document.
        return ElvitiaValue.FromObject(members);
    }

    /// <summary>
    /// Reads the common members first, including Columns for every kind, so a record missing any of
    /// them throws InvalidDataException before the kind is examined. The numeric casts assume the
    /// stored numbers fit the id, page and enum types.
    /// </summary>
    public static CatalogEntry Decode(ElvitiaValue document)
    {
        var kind = (ObjectKind)Required(document, Kind).AsInt64;
        var id = new ObjectId((uint)Required(document, Id).AsInt64);
        var schema = Required(document, Schema).AsString;
        var name = Required(document, Name).AsString;
        var firstPage = new PageId((uint)Required(document, FirstPage).AsInt64);
        var columns = DecodeColumns(Required(document, Columns));
        // A missing DroppedBy means the entry is live, and it becomes Xid.Invalid.
        var dropped = Optional(document, DroppedBy) is { } droppedBy
            ? new Xid((ulong)droppedBy.AsInt64)
            : Xid.Invalid;

        switch (kind)
        {
            // Table and Collection share one layout and both are rebuilt as CatalogTable.
            case ObjectKind.Table or ObjectKind.Collection:
                // The document column is looked up in the column list decoded above, so Columns
                // must already hold it. For example, a stored name "Doc" with no column named
                // exactly "Doc" makes Single throw.
                var documentColumn = Optional(document, DocumentColumn) is { } named
                    ? columns.Single(column => column.Name == named.AsString)
                    : null;
                // The index definitions go into the table, and the roots map goes into the entry.
                var (indexes, roots) = DecodeIndexes(Required(document, Indexes));
                var table = new CatalogTable(
                    id,
                    schema,
                    name,
                    columns,
                    documentColumn,
                    indexes,
                    DecodeChecks(Required(document, Checks)),
                    Optional(document, IndexingPolicy) is { } policy ? DecodePolicy(policy) : null,
                    Optional(document, ForeignKeys) is { } foreignKeys ? DecodeForeignKeys(foreignKeys) : null,
                    Optional(document, RetiredColumns) is { } retired ? DecodeColumns(retired) : null);
                // Only tables carry DroppedIndexes, so only this case passes a debts argument.
                return new CatalogEntry(
                    table,
                    firstPage,
                    roots,
                    dropped,
                    Optional(document, DroppedIndexes) is { } debts ? DecodeDroppedIndexes(debts) : null);
            case ObjectKind.View:
                // Views, routines and sequences have no index roots, so each gets a new empty
                // dictionary with the default comparer, unlike the case-insensitive map built by
                // DecodeIndexes.
                return new CatalogEntry(
                    new CatalogView(id, schema, name, columns, ParseQuery(Required(document, Body).AsString)),
                    firstPage,
                    new Dictionary<string, PageId>(),
                    dropped);
            case ObjectKind.Function:
                var functionParameters = DecodeParameters(Required(document, Parameters));
                var functionBody = Required(document, Body).AsString;
                CatalogFunction function;
                // The checks mirror the shapes Encode writes: ReturnType first, then
                // ReturnTableVariable, then neither.
                if (Optional(document, ReturnType) is { } returnType)
                {
                    function = new CatalogFunction(
                        id, schema, name, functionParameters, DecodeType(returnType), ParseProcedureBody(functionBody));
                }
                else if (Optional(document, ReturnTableVariable) is { } tableVariable)
                {
                    // A multi statement TVF: the variable, the typed column list from
                    // RETURNS @var TABLE (...), and the flattened body.
                    function = new CatalogFunction(
                        id, schema, name, functionParameters, null, ParseProcedureBody(functionBody),
                        ReturnTableVariable: tableVariable.AsString,
                        ReturnTableColumns: DecodeColumns(Required(document, ReturnTableColumns)));
                }
                else
                {
                    // With neither marker present the function is an inline TVF. Its stored text
                    // is one query, passed as the query body with an empty statement list. A text
                    // that is not a SELECT throws from ParseQuery.
                    function = new CatalogFunction(
                        id, schema, name, functionParameters, null, [], ParseQuery(functionBody));
                }

                return new CatalogEntry(function, firstPage, new Dictionary<string, PageId>(), dropped);
            case ObjectKind.Procedure:
                return new CatalogEntry(
                    new CatalogProcedure(
                        id,
                        schema,
                        name,
                        DecodeParameters(Required(document, Parameters)),
                        ParseProcedureBody(Required(document, Body).AsString)),
                    firstPage,
                    new Dictionary<string, PageId>(),
                    dropped);
            case ObjectKind.Sequence:
                return new CatalogEntry(
                    new CatalogSequence(
                        id,
                        schema,
                        name,
                        Required(document, IdentitySeed).AsInt64,
                        Required(document, IdentityIncrement).AsInt64,
                        Required(document, SequenceNext).AsInt64),
                    firstPage,
                    new Dictionary<string, PageId>(),
                    dropped);
            default:
                // Any kind without a case, including a number outside the enum, throws here.
                throw new InvalidDataException($"'{schema}.{name}' is stored as a {kind}, which cannot be read back");
        }
    }

    /// <summary>
    /// Encodes a path snapshot for the catalog.
    /// </summary>
    public static ElvitiaValue EncodePaths(IReadOnlyList<string> snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var names = new List<ElvitiaValue>();
        // The order is kept as given, and DecodePaths returns the names in the same order.
        names.AddRange(snapshot.Select(ElvitiaValue.FromString));
        return ElvitiaValue.FromObject([
            Member(Paths, ElvitiaValue.FromArray(names)),
        ]);
    }

    /// <summary>
    /// Decodes a path snapshot, in the order it was assigned its ids.
    /// </summary>
    public static IReadOnlyList<string> DecodePaths(ElvitiaValue document)
    {
        var paths = new List<string>();
        // Each element must be a string, as EncodePaths writes them.
        paths.AddRange(Required(document, Paths).AsArray.Select(path => path.AsString));
        return paths;
    }

    /// <summary>Whether a catalog record is the path snapshot.</summary>
    public static bool IsPathSnapshot(ElvitiaValue document) => Optional(document, Paths) is not null;

    /// <summary>Whether a catalog record holds the permission rules.</summary>
    public static bool IsPermissions(ElvitiaValue document) => Optional(document, Permissions) is not null;

    /// <summary>Whether a catalog record holds the schema names.</summary>
    public static bool IsSchemas(ElvitiaValue document) => Optional(document, Schemas) is not null;

    /// <summary>
    /// Where permissions are cataloged.
    /// </summary>
    public static PathId PermissionsPath => Permissions;

    /// <summary>Encodes the permission rules as catalog rows, in creation order.</summary>
    public static ElvitiaValue EncodePermissions(IReadOnlyList<AccessRule> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);

        var encoded = new List<ElvitiaValue>();
        // Rules are written in list order, and DecodePermissions reads them back in the same
        // order.
        encoded.AddRange(rules.Select(EncodeRule));
        return ElvitiaValue.FromObject([
            Member(Permissions, ElvitiaValue.FromArray(encoded)),
        ]);
    }

    /// <summary>Decodes the permission rules, in the order they were granted.</summary>
    public static IReadOnlyList<AccessRule> DecodePermissions(ElvitiaValue document)
    {
        var rules = new List<AccessRule>();
        rules.AddRange(Required(document, Permissions).AsArray.Select(DecodeRule));
        return rules;
    }

    /// <summary>
    /// Where schema names are cataloged.
    /// </summary>
    public static PathId SchemasPath => Schemas;

    /// <summary>Encodes the schema names a database carries, beyond dbo.</summary>
    public static ElvitiaValue EncodeSchemas(IReadOnlyCollection<string> schemas)
    {
        ArgumentNullException.ThrowIfNull(schemas);

        var encoded = new List<ElvitiaValue>();
        // The schema names are written in the collection's enumeration order.
        encoded.AddRange(schemas.Select(ElvitiaValue.FromString));
        return ElvitiaValue.FromObject([
            Member(Schemas, ElvitiaValue.FromArray(encoded)),
        ]);
    }

    /// <summary>Decodes the schema names a database carries, beyond dbo.</summary>
    public static IReadOnlyList<string> DecodeSchemas(ElvitiaValue document)
    {
        var schemas = new List<string>();
        schemas.AddRange(Required(document, Schemas).AsArray.Select(schema => schema.AsString));
        return schemas;
    }

    /// <summary>
    /// A null Target is written as an empty string, because a member always holds a value. Scope
    /// and Privileges are stored as their numeric enum values, so combined privilege flags stay one
    /// number.
    /// </summary>
    private static ElvitiaValue EncodeRule(AccessRule rule) =>
        ElvitiaValue.FromObject([
            Member(RulePrincipal, rule.Principal),
            Member(RuleScope, (long)rule.Scope),
            Member(RuleTarget, rule.Target ?? string.Empty),
            Member(RulePrivileges, (long)rule.Privileges),
            Member(RuleIsDeny, rule.IsDeny),
        ]);

    private static AccessRule DecodeRule(ElvitiaValue document)
    {
        // The empty string is mapped back to null, so a rule whose Target was an empty string also
        // comes back with a null target.
        var target = Required(document, RuleTarget).AsString;
        return new AccessRule(
            Required(document, RulePrincipal).AsString,
            (SecurityScope)Required(document, RuleScope).AsInt64,
            target.Length == 0 ? null : target,
            (PrivilegeFlags)Required(document, RulePrivileges).AsInt64,
            Required(document, RuleIsDeny).AsBoolean);
    }

    /// <summary>
    /// The array keeps the list order, and DecodeColumns rebuilds the list in that order.
    /// </summary>
    private static ElvitiaValue EncodeColumns(IReadOnlyList<CatalogColumn> columns)
    {
        var elements = new List<ElvitiaValue>();
        elements.AddRange(columns.Select(EncodeColumn));
        return ElvitiaValue.FromArray(elements);
    }

    /// <summary>
    /// Name, Path, Type, Ordinal and IsPersisted are always written. Computed and default
    /// expressions are stored as SQL text only when they are present, and the identity members only
    /// for identity columns.
    /// </summary>
    private static ElvitiaValue EncodeColumn(CatalogColumn column)
    {
        var members = new List<KeyValuePair<PathId, ElvitiaValue>>
        {
            Member(Name, column.Name),
            Member(Path, column.Path.Value),
            Member(Type, EncodeType(column.Type)),
            Member(Ordinal, column.Ordinal),
            Member(IsPersisted, column.IsPersisted),
        };

        if (column.ComputedAs is { } computedAs)
        {
            members.Add(Member(ComputedAs, SqlWriter.Write(computedAs)));
        }

        if (column.Default is { } defaultExpression)
        {
            members.Add(Member(Default, SqlWriter.Write(defaultExpression)));
        }

        // Seed and increment are written only together with IsIdentity, and DecodeColumn fills in
        // 1 for each when they are absent.
        if (column.IsIdentity)
        {
            members.Add(Member(IsIdentity, true));
            members.Add(Member(IdentitySeed, column.IdentitySeed));
            members.Add(Member(IdentityIncrement, column.IdentityIncrement));
        }

        return ElvitiaValue.FromObject(members);
    }

    private static IReadOnlyList<CatalogColumn> DecodeColumns(ElvitiaValue array)
    {
        var columns = new List<CatalogColumn>();
        columns.AddRange(array.AsArray.Select(DecodeColumn));
        return columns;
    }

    private static CatalogColumn DecodeColumn(ElvitiaValue document)
    {
        var name = Required(document, Name).AsString;
        // Path is stored as a number and rebuilt as a PathId.
        var path = new PathId((uint)Required(document, Path).AsInt64);
        var type = DecodeType(Required(document, Type));
        var ordinal = (int)Required(document, Ordinal).AsInt64;
        // Stored expression text is parsed again here, so any text SqlWriter produced must still
        // parse.
        var computedAs = Optional(document, ComputedAs) is { } computedAsText
            ? SqlParser.ParseExpression(computedAsText.AsString)
            : null;
        var isPersisted = Required(document, IsPersisted).AsBoolean;
        var defaultExpression = Optional(document, Default) is { } defaultText
            ? SqlParser.ParseExpression(defaultText.AsString)
            : null;
        // This is true only when the member exists and holds true, so a column written without
        // identity members decodes as non-identity.
        var isIdentity = Optional(document, IsIdentity) is { AsBoolean: true };
        // Defaults apply when the member is missing. For example, a plain column decodes with
        // isIdentity false, seed 1 and increment 1.
        var identitySeed = Optional(document, IdentitySeed)?.AsInt64 ?? 1;
        var identityIncrement = Optional(document, IdentityIncrement)?.AsInt64 ?? 1;

        return new CatalogColumn(
            name, path, type, ordinal, computedAs, isPersisted, defaultExpression, isIdentity, identitySeed,
            identityIncrement);
    }

    /// <summary>
    /// All numeric facets are always written, even when a type does not use them. Collation is
    /// spread in only when it is non-null, and DecodeType reads a missing one as null.
    /// </summary>
    private static ElvitiaValue EncodeType(SqlType type) =>
        ElvitiaValue.FromObject([
            Member(TypeKind, (long)type.Kind),
            Member(IsNullable, type.IsNullable),
            Member(MaxLength, type.MaxLength),
            Member(Precision, type.Precision),
            Member(Scale, type.Scale),
            Member(Dimensions, type.Dimensions),
            .. type.Collation is { } collation
                ? new[] { Member(Collation, collation) }
                : Array.Empty<KeyValuePair<PathId, ElvitiaValue>>(),
        ]);

    /// <summary>
    /// The argument order must match SqlType's constructor: kind, nullability, max length,
    /// precision, scale, dimensions, collation.
    /// </summary>
    private static SqlType DecodeType(ElvitiaValue document) =>
        new(
            (SqlTypeKind)Required(document, TypeKind).AsInt64,
            Required(document, IsNullable).AsBoolean,
            (int)Required(document, MaxLength).AsInt64,
            (int)Required(document, Precision).AsInt64,
            (int)Required(document, Scale).AsInt64,
            (int)Required(document, Dimensions).AsInt64,
            Optional(document, Collation)?.AsString);

    /// <summary>
    /// Each index is written with its root page looked up by index name, falling back to
    /// PageId.None when the entry has no root for that name.
    /// </summary>
    private static ElvitiaValue EncodeIndexes(
        IReadOnlyList<CatalogIndex> indexes,
        IReadOnlyDictionary<string, PageId> roots)
    {
        var elements = new List<ElvitiaValue>();
        elements.AddRange(indexes.Select(index => EncodeIndex(index, roots.GetValueOrDefault(index.Name, PageId.None))));
        return ElvitiaValue.FromArray(elements);
    }

    /// <summary>
    /// Each key column is stored as its name plus its sort direction as a number.
    /// </summary>
    private static ElvitiaValue EncodeIndex(CatalogIndex index, PageId root)
    {
        var columns = new List<ElvitiaValue>();
        columns.AddRange(index.Columns.Select(column => ElvitiaValue.FromObject([
            Member(Name, column.Column),
            Member(Direction, (long)column.Direction),
        ])));

        // The root page sits inside the index element, and DecodeIndexes splits it back out into a
        // separate map.
        return ElvitiaValue.FromObject([
            Member(Name, index.Name),
            Member(IsUnique, index.IsUnique),
            Member(IsPrimaryKey, index.IsPrimaryKey),
            Member(Root, root.Value),
            Member(Columns, ElvitiaValue.FromArray(columns)),
        ]);
    }

    /// <summary>
    /// Rebuilds the index definitions in stored order and collects each root page under its index
    /// name.
    /// </summary>
    private static (IReadOnlyList<CatalogIndex> Indexes, IReadOnlyDictionary<string, PageId> Roots) DecodeIndexes(
        ElvitiaValue array)
    {
        var indexes = new List<CatalogIndex>();
        // Root lookups ignore ASCII case. If two indexes differ only in case, for example "IX_a"
        // and "ix_A", both definitions stay in the list but the map keeps one entry holding the
        // later one's root, since the indexer overwrites.
        var roots = new Dictionary<string, PageId>(SqlKeywords.AsciiIgnoreCaseComparer.Instance);
        foreach (var element in array.AsArray)
        {
            var name = Required(element, Name).AsString;
            var columns = new List<(string ColumnName, SortDirection Direction)>();
            columns.AddRange(Required(element, Columns).AsArray.Select(column => (
                Required(column, Name).AsString,
                (SortDirection)Required(column, Direction).AsInt64)));

            indexes.Add(new CatalogIndex(
                name,
                columns,
                Required(element, IsUnique).AsBoolean,
                Required(element, IsPrimaryKey).AsBoolean));
            // A root written as PageId.None is read back as that value too, not dropped.
            roots[name] = new PageId((uint)Required(element, Root).AsInt64);
        }

        return (indexes, roots);
    }

    /// <summary>
    /// Each dropped index is stored as its name, its root page and the transaction id that dropped
    /// it.
    /// </summary>
    private static ElvitiaValue EncodeDroppedIndexes(IReadOnlyList<DroppedIndex> debts)
    {
        var elements = new List<ElvitiaValue>();
        elements.AddRange(debts.Select(debt => ElvitiaValue.FromObject([
            Member(Name, debt.Name),
            Member(Root, debt.Root.Value),
            Member(DroppedBy, (long)debt.DroppedBy.Value),
        ])));

        return ElvitiaValue.FromArray(elements);
    }

    private static IReadOnlyList<DroppedIndex> DecodeDroppedIndexes(ElvitiaValue array)
    {
        var debts = new List<DroppedIndex>();
        debts.AddRange(array.AsArray.Select(document => new DroppedIndex(
            Required(document, Name).AsString,
            new PageId((uint)Required(document, Root).AsInt64),
            new Xid((ulong)Required(document, DroppedBy).AsInt64))));

        return debts;
    }

    /// <summary>
    /// The mode is stored as the enum member's name, not its number. DecodePolicy parses that name
    /// with Enum.Parse, which is case-sensitive and throws on a name the enum no longer has.
    /// </summary>
    private static ElvitiaValue EncodePolicy(IndexingPolicy policy) =>
        ElvitiaValue.FromObject([
            Member(Mode, policy.Mode.ToString()),
            Member(
                IncludePaths,
                ElvitiaValue.FromArray(policy.IncludedPaths.Select(ElvitiaValue.FromString).ToArray())),
            Member(
                ExcludePaths,
                ElvitiaValue.FromArray(policy.ExcludedPaths.Select(ElvitiaValue.FromString).ToArray())),
        ]);

    /// <summary>
    /// The included and excluded path lists are read back as strings in stored order.
    /// </summary>
    private static IndexingPolicy DecodePolicy(ElvitiaValue document) =>
        new(
            Enum.Parse<IndexingMode>(Required(document, Mode).AsString),
            Required(document, IncludePaths).AsArray.Select(path => path.AsString),
            Required(document, ExcludePaths).AsArray.Select(path => path.AsString));

    /// <summary>
    /// Each check keeps its name and its condition as SQL text, and DecodeChecks parses that text
    /// back into an expression.
    /// </summary>
    private static ElvitiaValue EncodeChecks(IReadOnlyList<CatalogCheck> checks)
    {
        var elements = new List<ElvitiaValue>();
        elements.AddRange(checks.Select(check => ElvitiaValue.FromObject([
            Member(Name, check.Name),
            Member(Condition, SqlWriter.Write(check.Condition)),
        ])));

        return ElvitiaValue.FromArray(elements);
    }

    private static IReadOnlyList<CatalogCheck> DecodeChecks(ElvitiaValue array)
    {
        var checks = new List<CatalogCheck>();
        checks.AddRange(array.AsArray.Select(document => new CatalogCheck(
            Required(document, Name).AsString,
            SqlParser.ParseExpression(Required(document, Condition).AsString))));

        return checks;
    }

    /// <summary>
    /// Column lists are stored as PathId numbers and the referenced table by its object id. The
    /// delete action reuses the Direction key, and DecodeForeignKeys reads it as a
    /// ReferentialAction.
    /// </summary>
    private static ElvitiaValue EncodeForeignKeys(IReadOnlyList<CatalogForeignKey> references)
    {
        var elements = new List<ElvitiaValue>();
        elements.AddRange(references.Select(reference => ElvitiaValue.FromObject([
            Member(Name, reference.Name),
            Member(Columns, EncodePathList(reference.Columns)),
            Member(ReferencedObject, ElvitiaValue.FromInt64((long)reference.ReferencedObject.Value)),
            Member(ReferencedColumns, EncodePathList(reference.ReferencedColumns)),
            Member(Direction, (long)reference.OnDelete),
        ])));

        return ElvitiaValue.FromArray(elements);
    }

    private static IReadOnlyList<CatalogForeignKey> DecodeForeignKeys(ElvitiaValue array)
    {
        var references = new List<CatalogForeignKey>();
        references.AddRange(array.AsArray.Select(document => new CatalogForeignKey(
            Required(document, Name).AsString,
            DecodePathList(Required(document, Columns)),
            new ObjectId((uint)Required(document, ReferencedObject).AsInt64),
            DecodePathList(Required(document, ReferencedColumns)),
            (ReferentialAction)Required(document, Direction).AsInt64)));

        return references;
    }

    /// <summary>
    /// Each PathId is stored as an Int64 of its value, and DecodePathList narrows it back to uint.
    /// </summary>
    private static ElvitiaValue EncodePathList(IReadOnlyList<PathId> paths)
    {
        var elements = new List<ElvitiaValue>();
        elements.AddRange(paths.Select(path => ElvitiaValue.FromInt64((long)path.Value)));
        return ElvitiaValue.FromArray(elements);
    }

    private static IReadOnlyList<PathId> DecodePathList(ElvitiaValue array)
    {
        var paths = new List<PathId>();
        paths.AddRange(array.AsArray.Select(path => new PathId((uint)path.AsInt64)));
        return paths;
    }

    /// <summary>
    /// Parses the text as a whole statement and keeps only the query of a SELECT. Any other
    /// statement kind throws InvalidDataException.
    /// </summary>
    private static QueryExpression ParseQuery(string sql)
    {
        if (SqlParser.ParseStatement(sql) is not SelectStatement select)
        {
            throw new InvalidDataException($"a view body must be a query, and '{sql}' is not one");
        }

        return select.Query;
    }

    private static ElvitiaValue EncodeParameters(IReadOnlyList<CatalogParameter> parameters)
    {
        var elements = new List<ElvitiaValue>();
        elements.AddRange(parameters.Select(EncodeParameter));
        return ElvitiaValue.FromArray(elements);
    }

    /// <summary>
    /// Name and Type are always written. The default is stored as SQL text only when the parameter
    /// has one.
    /// </summary>
    private static ElvitiaValue EncodeParameter(CatalogParameter parameter)
    {
        var members = new List<KeyValuePair<PathId, ElvitiaValue>>
        {
            Member(Name, parameter.Name),
            Member(Type, EncodeType(parameter.Type)),
        };

        if (parameter.Default is { } defaultExpression)
        {
            members.Add(Member(Default, SqlWriter.Write(defaultExpression)));
        }

        return ElvitiaValue.FromObject(members);
    }

    private static IReadOnlyList<CatalogParameter> DecodeParameters(ElvitiaValue array)
    {
        var parameters = new List<CatalogParameter>();
        parameters.AddRange(array.AsArray.Select(DecodeParameter));
        return parameters;
    }

    /// <summary>
    /// A missing Default member decodes as a parameter without a default.
    /// </summary>
    private static CatalogParameter DecodeParameter(ElvitiaValue document)
    {
        var name = Required(document, Name).AsString;
        var type = DecodeType(Required(document, Type));
        var defaultExpression = Optional(document, Default) is { } defaultText
            ? SqlParser.ParseExpression(defaultText.AsString)
            : null;

        return new CatalogParameter(name, type, defaultExpression);
    }

    /// <summary>
    /// Wraps the statements in an SqlScript, with its first argument left at default, so they
    /// render as one script text. ParseProcedureBody parses that text back into its statement list.
    /// </summary>
    private static string EncodeProcedureBody(IReadOnlyList<Statement> body) =>
        SqlWriter.Write(new SqlScript(default, body));

    private static IReadOnlyList<Statement> ParseProcedureBody(string sql) => SqlParser.Parse(sql).Statements;

    /// <summary>
    /// Overloads that wrap a string, Int64 or bool in an ElvitiaValue, so the member lists above
    /// can pass plain values.
    /// </summary>
    private static KeyValuePair<PathId, ElvitiaValue> Member(PathId path, ElvitiaValue value) => new(path, value);

    private static KeyValuePair<PathId, ElvitiaValue> Member(PathId path, string value) =>
        new(path, ElvitiaValue.FromString(value));

    private static KeyValuePair<PathId, ElvitiaValue> Member(PathId path, long value) =>
        new(path, ElvitiaValue.FromInt64(value));

    private static KeyValuePair<PathId, ElvitiaValue> Member(PathId path, bool value) =>
        new(path, ElvitiaValue.FromBoolean(value));

    /// <summary>
    /// Turns a missing member into InvalidDataException, naming the numeric path in the message.
    /// </summary>
    private static ElvitiaValue Required(ElvitiaValue document, PathId path) =>
        Optional(document, path) is { } value
            ? value
            : throw new InvalidDataException($"a catalog record is missing the member at path {path.Value}");

    /// <summary>
    /// Scans the members in order and returns the first whose key matches, so each lookup costs
    /// time in proportion to the member count. A non-object document throws instead of returning
    /// null.
    /// </summary>
    private static ElvitiaValue? Optional(ElvitiaValue document, PathId path)
    {
        if (document.TypeCode != ElvitiaTypeCode.Object)
        {
            throw new InvalidDataException($"a catalog record must be a document, and this is {document.TypeCode}");
        }

        foreach (var (memberPath, value) in document.AsObject)
        {
            if (memberPath == path)
            {
                return value;
            }
        }

        return null;
    }
}
