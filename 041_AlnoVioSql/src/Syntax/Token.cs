using System;
using AlnoVio.Values;

namespace AlnoVio.Sql.Syntax;

/// <summary>
/// A single lexical token.
/// </summary>
/// <remarks>
/// A token knows where it is and, for the tokens that carry one, what it means — but not
/// the text it came from; that is read from the source when something asks for it.
/// </remarks>
public readonly struct Token
{
    /// <param name="kind">What the token is.</param>
    /// <param name="span">Where it is in the source.</param>
    /// <param name="value">
    /// What a literal <i>is</i>. There is no slot for the text: it is already in the source,
    /// between <paramref name="span"/>'s two ends.
    /// </param>
    public Token(TokenKind kind, SourceSpan span, ElvitiaValue value = default)
    {
        Kind = kind;
        Span = span;
        Value = value;
    }

    /// <summary>What the token is.</summary>
    public TokenKind Kind { get; }

    /// <summary>Where it is in the source.</summary>
    public SourceSpan Span { get; }

    /// <summary>
    /// What a literal or a variable is, as a value.
    /// </summary>
    public ElvitiaValue Value { get; }

    /// <summary>The token's value as text; only a token whose value is a string has one.</summary>
    public string Text
    {
        get
        {
            // Only a String-typed value has text. Any other token throws instead of returning
            // null.
            if (Value.TypeCode != ElvitiaTypeCode.Utf8)
            {
                throw new InvalidOperationException($"a {Kind} token carries no text");
            }

            return Value.AsString;
        }
    }

    /// <summary>Whether the token is a reserved word.</summary>
    public bool IsKeyword => Kind.IsKeyword();

    /// <summary>Whether the token names something — a name, given either way.</summary>
    public bool IsName => Kind.IsName();

    /// <summary>
    /// The token as it would be quoted in an error message: its source text when it has
    /// any, otherwise a description of its kind. Reads the source, so it is for diagnostics.
    /// </summary>
    /// <param name="source">The text the token came from.</param>
    public string Describe(string source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // The end of input and an empty span have no source text to quote.
        if (Kind is TokenKind.EndOfFile || Span.IsEmpty)
        {
            return TokenKindInfo.Describe(Kind);
        }

        // The span's offsets index the text the token was lexed from, so source must be that text.
        return $"'{Span.In(source)}'";
    }

    public override string ToString()
    {
        // A Null-typed value is printed as the kind alone.
        return Value.TypeCode != ElvitiaTypeCode.Null ? $"{Kind}({Value})" : Kind.ToString();
    }
}
