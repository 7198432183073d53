namespace AlnoVio.Sql.Syntax;

/// <summary>
/// Expression precedence, lowest to highest, kept as named constants so the
/// Pratt loop reads as a grammar rather than as numbers.
/// </summary>
/// <remarks>
/// Higher binds tighter: comparison binds tighter than <c>AND</c>, and additive
/// tighter than comparison.
/// </remarks>
public static class Precedence
{
    /// <summary>
    /// Infix returns this for any token that is not an infix operator, so it must stay below every
    /// operator level.
    /// </summary>
    public const int Lowest = 0;
    public const int Or = 1;
    public const int And = 2;
    /// <summary>
    /// NOT sits between AND and comparison, so its operand may hold a comparison but not an AND.
    /// </summary>
    public const int Not = 3;
    public const int Comparison = 4;
    public const int Additive = 5;
    public const int Multiplicative = 6;
    /// <summary>
    /// Unary sits above multiplicative and below JSON access and COLLATE.
    /// </summary>
    public const int Unary = 7;

    /// <summary>The JSON path accessors.</summary>
    public const int JsonAccess = 8;

    /// <summary><c>COLLATE</c>, the tightest infix operator.</summary>
    public const int Collate = 9;

    /// <summary>
    /// Bitwise &amp;, | and ^ share the additive level. The @?, @&gt; and &lt;@ containment
    /// operators rank with comparisons.
    /// </summary>
    public static int Infix(TokenKind kind) => kind switch
    {
        TokenKind.Or => Or,

        TokenKind.And => And,

        TokenKind.Equal or TokenKind.NotEqual or TokenKind.Less or TokenKind.LessOrEqual
            or TokenKind.Greater or TokenKind.GreaterOrEqual or TokenKind.AtQuestion
            or TokenKind.AtGreater or TokenKind.LessAt or TokenKind.Between or TokenKind.In
            or TokenKind.Is or TokenKind.Like => Comparison,

        TokenKind.Plus or TokenKind.Minus or TokenKind.Ampersand or TokenKind.Pipe
            or TokenKind.Caret => Additive,

        TokenKind.Star or TokenKind.Slash or TokenKind.Percent => Multiplicative,

        TokenKind.Arrow or TokenKind.ArrowText => JsonAccess,

        TokenKind.Collate => Collate,

        _ => Lowest,
    };
}
