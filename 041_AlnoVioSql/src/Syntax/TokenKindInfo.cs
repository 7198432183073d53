namespace AlnoVio.Sql.Syntax;

/// <summary>Which group a <see cref="TokenKind"/> belongs to, and how a message names it.</summary>
public static class TokenKindInfo
{
    /// <summary>Whether the kind is a reserved word.</summary>
    /// <param name="kind">The token's kind.</param>
    public static bool IsKeyword(this TokenKind kind)
    {
        // Every keyword kind must be declared between the two markers. The markers themselves are
        // excluded.
        return kind > TokenKind.FirstKeyword && kind < TokenKind.LastKeyword;
    }

    /// <summary>Whether the kind is a punctuation mark or an operator.</summary>
    /// <param name="kind">The token's kind.</param>
    public static bool IsPunctuation(this TokenKind kind)
    {
        // A new operator must be declared between FirstPunctuation and LastPunctuation. Otherwise it
        // is not punctuation, and statement shaping would treat a literal followed by it as
        // standalone.
        return kind > TokenKind.FirstPunctuation && kind < TokenKind.LastPunctuation;
    }

    /// <summary>Whether the kind is a literal, <c>TRUE</c>, <c>FALSE</c> and <c>NULL</c> included.</summary>
    /// <param name="kind">The token's kind.</param>
    public static bool IsLiteral(this TokenKind kind)
    {
        // TRUE, FALSE and NULL count as literals here, but StatementShape never lifts them into
        // parameters.
        switch (kind)
        {
            case TokenKind.IntegerLiteral:
            case TokenKind.DecimalLiteral:
            case TokenKind.FloatLiteral:
            case TokenKind.StringLiteral:
            case TokenKind.BinaryLiteral:
            case TokenKind.False:
            case TokenKind.Null:
            case TokenKind.True:
                return true;

            default:
                return false;
        }
    }

    /// <summary>Whether the kind is a name, quoted or not.</summary>
    /// <param name="kind">The token's kind.</param>
    public static bool IsName(this TokenKind kind)
    {
        return kind is TokenKind.Identifier or TokenKind.QuotedIdentifier;
    }

    /// <summary>The kind as an error message names it.</summary>
    /// <param name="kind">The token's kind.</param>
    public static string Describe(this TokenKind kind)
    {
        switch (kind)
        {
            case TokenKind.EndOfFile:
                return "end of input";
            case TokenKind.Identifier:
                return "a name";
            case TokenKind.QuotedIdentifier:
                return "a quoted name";
            case TokenKind.Variable:
                return "a parameter";
            case TokenKind.IntegerLiteral:
                return "an integer";
            case TokenKind.DecimalLiteral:
                return "a decimal number";
            case TokenKind.FloatLiteral:
                return "a floating-point number";
            case TokenKind.StringLiteral:
                return "a string";
            case TokenKind.BinaryLiteral:
                return "a binary literal";
            case TokenKind.Unknown:
                return "an unrecognised character";
            default:
                // Keywords and punctuation are named by their spelling, in quotes.
                return "'" + SqlKeywords.Text(kind) + "'";
        }
    }
}
