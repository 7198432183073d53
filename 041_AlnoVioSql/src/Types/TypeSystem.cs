using System.Collections.Frozen;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Types;

/// <summary>
/// The resolution and compatibility logic over <see cref="SqlType"/>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Names resolve like the keywords do.</b> Identifiers are ASCII
/// case-insensitive, so <c>VARCHAR(10)</c>, <c>varchar(10)</c> and
/// <c>Varchar(10)</c> are the same declaration. The table is also
/// <i>wider</i> than what Elvitia writes: <c>NVARCHAR</c>, <c>DATETIME2</c>,
/// <c>UNIQUEIDENTIFIER</c> and <c>FLOAT</c> are accepted as synonyms of the kinds
/// Elvitia names itself.
/// </para>
/// <para>
/// Both <c>variant</c> and <c>sql_variant</c> resolve to
/// <see cref="SqlTypeKind.Variant"/>, as does any name the table does not know.
/// </para>
/// </remarks>
public static class TypeSystem
{
    /// <summary>
    /// Creates a diagnostic type from a syntactic reference, reading its arguments.
    /// </summary>
    public static SqlType Resolve(DataTypeReference? reference, bool nullable = true)
    {
        // A null reference and a name the table does not know both give a variant, keeping the
        // nullability the caller asked for.
        if (reference is null || !TryResolveName(reference.Name.Name.Value, out var kind))
            return SqlType.Variant.WithNullability(nullable);

        // Missing arguments take defaults: decimal becomes (18, 0), a string or binary length
        // becomes -1, and vector dimensions become 0. Arguments beyond those read are ignored, so
        // decimal(10) is precision 10, scale 0.
        var arguments = reference.Arguments;
        return kind switch
        {
            SqlTypeKind.Decimal => new SqlType(
                kind,
                nullable,
                0,
                arguments.Count > 0 ? arguments[0] : 18,
                arguments.Count > 1 ? arguments[1] : 0,
                0),

            SqlTypeKind.String or SqlTypeKind.Binary => new SqlType(
                kind,
                nullable,
                arguments.Count > 0 ? arguments[0] : -1,
                0,
                0,
                0),

            SqlTypeKind.Vector => new SqlType(kind, nullable, 0, 0, 0, arguments.Count > 0 ? arguments[0] : 0),

            _ => new SqlType(kind, nullable, 0, 0, 0, 0),
        };
    }

    /// <summary>
    /// Resolves a written type name to its kind, ignoring ASCII case.
    /// </summary>
    public static bool TryResolveName(string name, out SqlTypeKind kind)
    {
        // Lookup uses the ASCII case-insensitive comparer the table was built with.
        ArgumentNullException.ThrowIfNull(name);
        return Names.TryGetValue(name, out kind);
    }

    /// <summary>
    /// Writes a diagnostic type back out as a syntactic type reference.
    /// </summary>
    /// <remarks>
    /// The reference names the kind by its Elvitia name — <see cref="CanonicalName"/> —
    /// and carries a decimal's precision and scale always, and a length or
    /// dimensions only where they are non-zero. Its spans are empty: it is assembled
    /// by name rather than copied from source text.
    /// </remarks>
    public static DataTypeReference Reference(SqlType type)
    {
        // A kind that carries a size says so; every other kind is bare. A zero size is
        // "unspecified" and is then left out, so the generated text matches what the
        // author would have written: nvarchar rather than nvarchar(0).
        IReadOnlyList<int> arguments = type.Kind switch
        {
            SqlTypeKind.Decimal => [type.Precision, type.Scale],

            SqlTypeKind.String or SqlTypeKind.Binary when type.MaxLength != 0
                => [type.MaxLength],

            SqlTypeKind.Vector when type.Dimensions != 0 => [type.Dimensions],

            _ => Array.Empty<int>(),
        };

        // Both spans are default because the reference is built by name, with no source text
        // behind it.
        return new DataTypeReference(
            default,
            new ObjectName(
                default,
                [new NamePart(CanonicalName(type.Kind), IsDelimited: false)]),
            arguments);
    }

    /// <summary>
    /// The Elvitia type name a diagnostic kind is written under.
    /// </summary>
    /// <remarks>
    /// These are <em>Elvitia</em> names, not whichever synonym a schema was authored
    /// with. Each of them resolves back to its kind through
    /// <see cref="TryResolveName"/>.
    /// </remarks>
    public static string CanonicalName(SqlTypeKind kind) => kind switch
    {
        SqlTypeKind.Boolean => "bit",
        SqlTypeKind.Integer => "bigint",
        SqlTypeKind.Decimal => "decimal",
        SqlTypeKind.Float => "float",
        SqlTypeKind.String => "nvarchar",
        SqlTypeKind.Binary => "varbinary",
        SqlTypeKind.Guid => "uniqueidentifier",
        SqlTypeKind.DateTimeOffset => "datetimeoffset",
        SqlTypeKind.Vector => "vector",
        SqlTypeKind.Json => "json",
        SqlTypeKind.Variant => "variant",
        SqlTypeKind.Null => throw new ArgumentOutOfRangeException(
            nameof(kind), kind, "NULL is the type of a literal and cannot be written as a column's type"),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "no name is written for this type"),
    };

    /// <summary>
    /// The names the language accepts, for completion lists and diagnostics.
    /// </summary>
    public static IReadOnlyCollection<string> KnownTypeNames => Names.Keys;

    /// <summary>
    /// Decides what it takes to use a value of one type where another is expected.
    /// </summary>
    public static CoercionResult Coerce(SqlType from, SqlType to)
    {
        // Same kind is identity even when decimal precision or string length differ. Only vectors
        // also need matching dimensions.
        if (from.Kind == to.Kind)
        {
            return from.Kind == SqlTypeKind.Vector && from.Dimensions != to.Dimensions
                ? CoercionResult.Impossible
                : CoercionResult.Identity;
        }

        // A NULL literal fits any nullable target, but never a non-nullable one.
        if (from.Kind == SqlTypeKind.Null)
            return to.IsNullable ? CoercionResult.Implicit : CoercionResult.Impossible;

        // Nothing converts into the NULL literal's type.
        if (to.Kind == SqlTypeKind.Null)
            return CoercionResult.Impossible;

        // This comes after the NULL checks, so NULL into a non-nullable variant stays impossible
        // rather than runtime-checked.
        if (from.IsVariant || to.IsVariant)
            return CoercionResult.RuntimeChecked;

        // A string may become JSON, but only through an explicit cast.
        if (from.Kind == SqlTypeKind.String && to.Kind == SqlTypeKind.Json)
            return CoercionResult.RequiresCast;

        // Otherwise JSON converts to and from nothing else.
        if (from.Kind == SqlTypeKind.Json || to.Kind == SqlTypeKind.Json)
            return CoercionResult.Impossible;

        // Equal kinds were handled above, so NumericCoercion only sees two different numeric
        // kinds.
        if (from.IsNumeric && to.IsNumeric)
            return NumericCoercion(from.Kind, to.Kind);

        // Boolean and the numeric kinds convert both ways implicitly. A vector never converts to
        // another kind. Any other pair, such as string to integer, needs a cast.
        return (from.Kind, to.Kind) switch
        {
            (SqlTypeKind.Boolean, SqlTypeKind.Integer or SqlTypeKind.Decimal or SqlTypeKind.Float) => CoercionResult.Implicit,
            (SqlTypeKind.Integer, SqlTypeKind.Boolean) => CoercionResult.Implicit,
            (SqlTypeKind.Decimal, SqlTypeKind.Boolean) => CoercionResult.Implicit,
            (SqlTypeKind.Float, SqlTypeKind.Boolean) => CoercionResult.Implicit,
            _ when from.Kind == SqlTypeKind.Vector || to.Kind == SqlTypeKind.Vector => CoercionResult.Impossible,
            _ => CoercionResult.RequiresCast,
        };
    }

    /// <summary>
    /// The least type that holds both, or <see langword="null"/> when none does.
    /// </summary>
    /// <remarks>
    /// Used for CASE branches and for the two sides of an arithmetic operator. The
    /// result is always a fresh value: a <c>CONVERT(decimal(10,2), x)</c> on one side
    /// and <c>CONVERT(decimal(12,4), y)</c> on the other unify to <c>decimal(12,4)</c>,
    /// and neither operand is written back.
    /// </remarks>
    public static SqlType? Unify(SqlType left, SqlType right)
    {
        // NULL with anything gives the other side's type, made nullable. NULL with NULL stays
        // NULL.
        if (left.Kind == SqlTypeKind.Null)
            return right.WithNullability(true);

        if (right.Kind == SqlTypeKind.Null)
            return left.WithNullability(true);

        // The result admits NULL if either side does.
        var nullable = left.IsNullable || right.IsNullable;

        // Same kind widens to fit both. For example, nvarchar(10) with nvarchar(50) gives
        // nvarchar(50), and decimal(10,6) with decimal(12,2) gives decimal(16,6), since the most
        // integer digits and the largest scale are each kept.
        if (left.Kind == right.Kind)
        {
            // Kinds without size metadata keep the left side's values.
            return left.Kind switch
            {
                SqlTypeKind.String or SqlTypeKind.Binary => left with
                {
                    IsNullable = nullable,
                    MaxLength = Widest(left.MaxLength, right.MaxLength),
                },

                SqlTypeKind.Decimal => left with
                {
                    IsNullable = nullable,
                    Precision = Math.Max(left.Precision - left.Scale, right.Precision - right.Scale)
                        + Math.Max(left.Scale, right.Scale),
                    Scale = Math.Max(left.Scale, right.Scale),
                },

                SqlTypeKind.Vector when left.Dimensions != right.Dimensions => null,

                _ => left.WithNullability(nullable),
            };
        }

        // A variant on either side absorbs the other.
        if (left.IsVariant || right.IsVariant)
            return SqlType.Variant with { IsNullable = nullable };

        if (left.IsNumeric && right.IsNumeric)
        {
            // Integer yields to the other numeric side with its metadata intact, so integer with
            // decimal(10,2) gives decimal(10,2).
            if (left.Kind == SqlTypeKind.Integer)
                return right.WithNullability(nullable);

            if (right.Kind == SqlTypeKind.Integer)
                return left.WithNullability(nullable);

            // Float wins over decimal, and the decimal's precision and scale are dropped.
            if (left.Kind == SqlTypeKind.Float || right.Kind == SqlTypeKind.Float)
                return SqlType.Float with { IsNullable = nullable };

            // Any other mix of numeric kinds has no common type.
            return null;
        }

        // Boolean with integer unifies to boolean. Every other cross-kind pair, string with
        // integer for example, has no common type and callers get null.
        return (left.Kind, right.Kind) switch
        {
            (SqlTypeKind.Boolean, SqlTypeKind.Integer) or (SqlTypeKind.Integer, SqlTypeKind.Boolean)
                => new SqlType(SqlTypeKind.Boolean, nullable, 0, 0, 0, 0),

            _ => null,
        };
    }

    /// <summary>
    /// A length of -1 on either side wins over any explicit length.
    /// </summary>
    private static int Widest(int left, int right)
        => left == -1 || right == -1 ? -1 : Math.Max(left, right);

    /// <summary>
    /// Only integer widens implicitly. Decimal to float, float to decimal, and narrowing to integer
    /// all need a cast.
    /// </summary>
    private static CoercionResult NumericCoercion(SqlTypeKind from, SqlTypeKind to)
    {
        if (from == SqlTypeKind.Integer)
            return CoercionResult.Implicit;

        return CoercionResult.RequiresCast;
    }

    /// <summary>
    /// The comparer is passed again to ToFrozenDictionary, because without it the frozen copy would
    /// match case-sensitively. The indexer syntax means a repeated key overwrites silently rather
    /// than throwing. Every CanonicalName result must remain a key here.
    /// </summary>
    private static readonly FrozenDictionary<string, SqlTypeKind> Names = new Dictionary<string, SqlTypeKind>(
        SqlKeywords.AsciiIgnoreCaseComparer.Instance)
    {
        ["bit"] = SqlTypeKind.Boolean,
        ["bool"] = SqlTypeKind.Boolean,
        ["boolean"] = SqlTypeKind.Boolean,

        ["tinyint"] = SqlTypeKind.Integer,
        ["smallint"] = SqlTypeKind.Integer,
        ["int"] = SqlTypeKind.Integer,
        ["integer"] = SqlTypeKind.Integer,
        ["bigint"] = SqlTypeKind.Integer,

        ["decimal"] = SqlTypeKind.Decimal,
        ["numeric"] = SqlTypeKind.Decimal,
        ["money"] = SqlTypeKind.Decimal,

        ["float"] = SqlTypeKind.Float,
        ["real"] = SqlTypeKind.Float,
        ["double"] = SqlTypeKind.Float,

        ["char"] = SqlTypeKind.String,
        ["varchar"] = SqlTypeKind.String,
        ["nchar"] = SqlTypeKind.String,
        ["nvarchar"] = SqlTypeKind.String,
        ["text"] = SqlTypeKind.String,
        ["ntext"] = SqlTypeKind.String,
        ["string"] = SqlTypeKind.String,

        ["binary"] = SqlTypeKind.Binary,
        ["varbinary"] = SqlTypeKind.Binary,
        ["blob"] = SqlTypeKind.Binary,

        ["uniqueidentifier"] = SqlTypeKind.Guid,
        ["guid"] = SqlTypeKind.Guid,
        ["uuid"] = SqlTypeKind.Guid,

        ["datetimeoffset"] = SqlTypeKind.DateTimeOffset,
        ["datetime"] = SqlTypeKind.DateTimeOffset,
        ["datetime2"] = SqlTypeKind.DateTimeOffset,
        ["date"] = SqlTypeKind.DateTimeOffset,
        ["time"] = SqlTypeKind.DateTimeOffset,
        ["timestamp"] = SqlTypeKind.DateTimeOffset,

        ["vector"] = SqlTypeKind.Vector,

        ["json"] = SqlTypeKind.Json,
        ["document"] = SqlTypeKind.Json,

        ["variant"] = SqlTypeKind.Variant,
        ["sql_variant"] = SqlTypeKind.Variant,
    }.ToFrozenDictionary(SqlKeywords.AsciiIgnoreCaseComparer.Instance);
}
