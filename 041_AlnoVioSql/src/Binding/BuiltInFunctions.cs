using System.Collections.Frozen;
using AlnoVio.Sql.Syntax;
using AlnoVio.Sql.Types;

namespace AlnoVio.Sql.Binding;

/// <summary>
/// How a built-in function is called: how many arguments it takes (a negative
/// <see cref="MaxArguments"/> has no upper bound), the type it returns (null when the binder
/// infers it from the arguments), and whether it aggregates rows.
/// </summary>
public sealed record FunctionSignature(
    BuiltInFunction Function,
    int MinArguments,
    int MaxArguments,
    SqlType? ReturnType,
    bool IsAggregate = false);

/// <summary>
/// The built-in functions by the names SQL calls them, ignoring ASCII case.
/// </summary>
public static class BuiltInFunctions
{
    /// <summary>
    /// The type for results that are never NULL, as with COUNT and the ranking functions.
    /// </summary>
    private static readonly SqlType IntegerNotNull = new(SqlTypeKind.Integer, false);

    /// <summary>
    /// Entries go through the indexer, so a name added twice keeps the later entry without an
    /// error. The comparer is passed again because the frozen copy uses only the comparer it is
    /// given. A MaxArguments of -1 means no upper bound, so COALESCE and CONCAT take 2 or more
    /// arguments. GETDATE, GETUTCDATE, SYSDATETIMEOFFSET and SYSUTCDATETIME all map to
    /// CurrentTimestamp with the same type, so they bind alike.
    /// </summary>
    private static readonly FrozenDictionary<string, FunctionSignature> Table = new Dictionary<string, FunctionSignature>(
        SqlKeywords.AsciiIgnoreCaseComparer.Instance)
    {
        ["COUNT"] = new(BuiltInFunction.Count, 1, 1, IntegerNotNull, IsAggregate: true),
        ["SUM"] = new(BuiltInFunction.Sum, 1, 1, null, IsAggregate: true),
        ["MIN"] = new(BuiltInFunction.Min, 1, 1, null, IsAggregate: true),
        ["MAX"] = new(BuiltInFunction.Max, 1, 1, null, IsAggregate: true),
        ["AVG"] = new(BuiltInFunction.Avg, 1, 1, null, IsAggregate: true),

        ["JSON_VALUE"] = new(BuiltInFunction.JsonValue, 2, 2, null),
        ["JSON_QUERY"] = new(BuiltInFunction.JsonQuery, 2, 2, null),
        ["JSON_PATH_EXISTS"] = new(BuiltInFunction.ExistsPath, 2, 2, new SqlType(SqlTypeKind.Boolean, false)),
        ["TYPEOF"] = new(BuiltInFunction.TypeOf, 1, 1, new SqlType(SqlTypeKind.String, false)),

        ["COALESCE"] = new(BuiltInFunction.Coalesce, 2, -1, null),
        ["NULLIF"] = new(BuiltInFunction.NullIf, 2, 2, null),
        ["IIF"] = new(BuiltInFunction.Iif, 3, 3, null),

        ["LEN"] = new(BuiltInFunction.Len, 1, 1, SqlType.Integer),
        ["LOWER"] = new(BuiltInFunction.Lower, 1, 1, null),
        ["UPPER"] = new(BuiltInFunction.Upper, 1, 1, null),
        ["SUBSTRING"] = new(BuiltInFunction.Substring, 3, 3, null),
        ["LEFT"] = new(BuiltInFunction.Left, 2, 2, null),
        ["RIGHT"] = new(BuiltInFunction.Right, 2, 2, null),
        ["TRIM"] = new(BuiltInFunction.Trim, 1, 1, null),
        ["LTRIM"] = new(BuiltInFunction.LTrim, 1, 1, null),
        ["RTRIM"] = new(BuiltInFunction.RTrim, 1, 1, null),
        ["REPLACE"] = new(BuiltInFunction.Replace, 3, 3, null),
        ["CHARINDEX"] = new(BuiltInFunction.CharIndex, 2, 3, SqlType.Integer),
        ["CONCAT"] = new(BuiltInFunction.Concat, 2, -1, new SqlType(SqlTypeKind.String)),

        ["ABS"] = new(BuiltInFunction.Abs, 1, 1, null),
        ["CEILING"] = new(BuiltInFunction.Ceiling, 1, 1, null),
        ["FLOOR"] = new(BuiltInFunction.Floor, 1, 1, null),
        ["ROUND"] = new(BuiltInFunction.Round, 1, 2, null),
        ["SIGN"] = new(BuiltInFunction.Sign, 1, 1, null),

        ["NEWID"] = new(BuiltInFunction.NewId, 0, 0, new SqlType(SqlTypeKind.Guid, false)),
        ["CURRENT_TIMESTAMP"] = new(BuiltInFunction.CurrentTimestamp, 0, 0, new SqlType(SqlTypeKind.DateTimeOffset, false)),
        ["GETDATE"] = new(BuiltInFunction.CurrentTimestamp, 0, 0, new SqlType(SqlTypeKind.DateTimeOffset, false)),
        ["GETUTCDATE"] = new(BuiltInFunction.CurrentTimestamp, 0, 0, new SqlType(SqlTypeKind.DateTimeOffset, false)),
        ["SYSDATETIMEOFFSET"] = new(BuiltInFunction.CurrentTimestamp, 0, 0, new SqlType(SqlTypeKind.DateTimeOffset, false)),
        ["SYSUTCDATETIME"] = new(BuiltInFunction.CurrentTimestamp, 0, 0, new SqlType(SqlTypeKind.DateTimeOffset, false)),
        ["YEAR"] = new(BuiltInFunction.Year, 1, 1, SqlType.Integer),
        ["MONTH"] = new(BuiltInFunction.Month, 1, 1, SqlType.Integer),
        ["DAY"] = new(BuiltInFunction.Day, 1, 1, SqlType.Integer),
        ["DATEPART"] = new(BuiltInFunction.DatePart, 2, 2, SqlType.Integer),
        ["DATEADD"] = new(BuiltInFunction.DateAdd, 3, 3, new SqlType(SqlTypeKind.DateTimeOffset)),

        ["SCOPE_IDENTITY"] = new(BuiltInFunction.ScopeIdentity, 0, 0, SqlType.Integer),

        ["ROW_NUMBER"] = new(BuiltInFunction.RowNumber, 0, 0, IntegerNotNull),
        ["RANK"] = new(BuiltInFunction.Rank, 0, 0, IntegerNotNull),
        ["DENSE_RANK"] = new(BuiltInFunction.DenseRank, 0, 0, IntegerNotNull),
    }.ToFrozenDictionary(SqlKeywords.AsciiIgnoreCaseComparer.Instance);

    /// <summary>Every name a built-in is called by, for suggestions.</summary>
    public static IEnumerable<string> Names => Table.Keys;

    /// <summary>Finds the built-in called <paramref name="name"/>.</summary>
    public static bool TryLookup(string name, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out FunctionSignature? signature)
        => Table.TryGetValue(name, out signature);
}
