using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using AlnoVio.Values;

namespace AlnoVio.Sql.Syntax;

/// <summary>
/// The shape of a statement: its text with every liftable literal replaced by a
/// parameter, and the values that were lifted.
/// </summary>
/// <remarks>
/// Two statements of the same shape differ only in their literals, so they share one
/// <see cref="Key"/>; <see cref="Values"/> holds what this one lifted.
/// </remarks>
public sealed class StatementShape : IReadOnlyList<AlnoVio.Values.ElvitiaValue>
{
    /// <summary>The prefix of every lifted value's name, <c>@_p0</c>, <c>@_p1</c>, and so on.</summary>
    public const string ParameterPrefix = "@_p";

    /// <summary>
    /// Key is Text followed by a '|' and a type code per value, so the first _textLength characters
    /// of Key are Text.
    /// </summary>
    private int _textLength;
    /// <summary>
    /// Holds the only value while _many is null; Count and the indexer treat a null _many as
    /// exactly one value.
    /// </summary>
    private ElvitiaValue _one;
    private ElvitiaValue[] _many;

    /// <summary>How many of <see cref="_many"/>'s slots are values and not just capacity.</summary>
    private int _valueCount;

    /// <summary>
    /// A thread-static field starts null on every thread and its initializer would not run per
    /// thread, so each one is created lazily where it is used. Each thread then has its own, with
    /// no locking.
    /// </summary>
    [ThreadStatic]
    private static Scratch _scratch;

    /// <summary>
    /// The key built by this thread's previous call, reused when the next statement builds the same
    /// characters.
    /// </summary>
    [ThreadStatic]
    private static string _lastKey;

    /// <summary>
    /// One reusable instance per arity. Of hands it out only while this thread has no shape out.
    /// </summary>
    [ThreadStatic]
    private static StatementShape _tlsSingle;

    [ThreadStatic]
    private static StatementShape _tlsPair;

    [ThreadStatic]
    private static StatementShape _tlsMany;

    /// <summary>How many shapes this thread has taken from <see cref="Of"/> and not yet released.</summary>
    [ThreadStatic]
    private static int _tlsPooledDepth;

    private StatementShape()
    {
        Key = "";
    }

    private StatementShape(string key, int textLength, ElvitiaValue one)
    {
        Key = key;
        _textLength = textLength;
        _one = one;
    }

    private StatementShape(string key, int textLength, ElvitiaValue[] many)
    {
        Key = key;
        _textLength = textLength;
        _many = many;
        _valueCount = many.Length;
    }

    private void ResetSingle(string key, int textLength, ElvitiaValue one)
    {
        Key = key;
        _textLength = textLength;
        _one = one;
        // A null _many is what makes Count return 1 and the indexer read _one.
        _many = null;
        _valueCount = 0;
    }

    private void ResetPair(string key, int textLength, ElvitiaValue first, ElvitiaValue second)
    {
        Key = key;
        _textLength = textLength;
        // Cleared so the instance keeps no value it no longer reports.
        _one = default;
        // The array is kept when it is large enough. Only the first _valueCount slots count.
        if (_many is null || _many.Length < 2)
        {
            _many = new ElvitiaValue[2];
        }

        _many[0] = first;
        _many[1] = second;
        _valueCount = 2;
    }

    private void ResetMany(string key, int textLength, List<(SourceSpan Span, ElvitiaValue Value)> lifted)
    {
        Key = key;
        _textLength = textLength;
        _one = default;
        // The array grows and never shrinks; _valueCount bounds every read.
        if (_many is null || _many.Length < lifted.Count)
        {
            _many = new ElvitiaValue[lifted.Count];
        }

        for (var index = 0; index < lifted.Count; index++)
        {
            _many[index] = lifted[index].Value;
        }

        _valueCount = lifted.Count;
    }

    /// <summary>
    /// The shape as text, parameters included (<c>@_p0</c>, <c>@_p1</c>, ...): the statement
    /// with each lifted literal replaced by its parameter's name.
    /// </summary>
    public string Text
    {
        get
        {
            // Slicing allocates a new string on every read.
            return Key.Length == _textLength ? Key : Key[.._textLength];
        }
    }

    /// <summary>
    /// The cache key: <see cref="Text"/> followed by the type code of each of
    /// <see cref="Values"/>, so two statements share a key exactly when they differ only in
    /// literals of the same types at the same positions.
    /// </summary>
    public string Key { get; private set; }

    /// <summary>
    /// What was lifted, in position order: parameter <c>@_p{i}</c> carries
    /// <c>Values[i]</c>.
    /// </summary>
    public IReadOnlyList<ElvitiaValue> Values
    {
        get
        {
            return this;
        }
    }

    public int Count
    {
        get
        {
            // A non-null _many means two or more values, or zero once a pair or many shape has
            // been released.
            if (_many is not null)
            {
                return _valueCount;
            }

            return 1;
        }
    }

    public ElvitiaValue this[int index]
    {
        get
        {
            var many = _many;
            if (many is not null)
            {
                // The unsigned compare rejects negative indexes and those past the count in one
                // test.
                if ((uint)index >= (uint)_valueCount)
                {
                    throw new ArgumentOutOfRangeException(nameof(index));
                }

                return many[index];
            }

            if (index == 0)
            {
                return _one;
            }

            throw new ArgumentOutOfRangeException(nameof(index));
        }
    }

    public IEnumerator<ElvitiaValue> GetEnumerator()
    {
        if (_many is not null)
        {
            return EnumerateMany();
        }

        return EnumerateOne();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    private IEnumerator<ElvitiaValue> EnumerateOne()
    {
        yield return _one;
    }

    private IEnumerator<ElvitiaValue> EnumerateMany()
    {
        // Read when enumeration starts, so a later change of count does not change how many values
        // this enumeration yields.
        var many = _many;
        var count = _valueCount;
        for (var index = 0; index < count; index++)
        {
            yield return many[index];
        }
    }

    /// <summary>
    /// Gives back a shape taken from <see cref="Of"/>. When the last shape this thread holds
    /// is released, the thread's reusable instance is cleared so it keeps no lifted values.
    /// </summary>
    /// <param name="shape">The shape to release.</param>
    public static void Release(StatementShape shape)
    {
        // With nothing out, a release is a no-op, so an extra one cannot drive the depth below
        // zero.
        if (shape is null || _tlsPooledDepth == 0)
        {
            return;
        }

        _tlsPooledDepth--;
        // Only the release that brings the depth to zero clears anything.
        if (_tlsPooledDepth != 0)
        {
            return;
        }

        if (ReferenceEquals(shape, _tlsSingle))
        {
            shape._one = default;
            return;
        }

        if (ReferenceEquals(shape, _tlsPair) || ReferenceEquals(shape, _tlsMany))
        {
            if (shape._many is not null && shape._valueCount > 0)
            {
                // Only the used slots hold values; _valueCount 0 makes Count report none.
                Array.Clear(shape._many, 0, shape._valueCount);
            }

            shape._valueCount = 0;
        }
    }

    /// <summary>
    /// The name of the <paramref name="index"/>th lifted value — <c>@_p{i}</c>. The first
    /// names are built once (<see cref="Names"/>); later ones are composed on demand.
    /// </summary>
    /// <param name="index">The value's position.</param>
    public static string NameOf(int index)
    {
        // The unsigned compare sends negative indexes to Compose. Indexes 0 to 31 come from the
        // table without allocating.
        if ((uint)index < (uint)Names.Length)
        {
            return Names[index];
        }

        return Compose(index);
    }

    private static string Compose(int index)
    {
        // Invariant culture keeps the digits independent of the thread's culture.
        return ParameterPrefix + index.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The shape of a statement, or <c>null</c> when there is nothing to lift, the statement
    /// is a definition, or it does not lex.
    /// </summary>
    /// <param name="sql">The statement text.</param>
    public static StatementShape Of(string sql)
    {
        ArgumentNullException.ThrowIfNull(sql);

        var scratch = _scratch ??= new Scratch();
        // Clears what the previous call on this thread left in its lists and builder.
        scratch.Reset();

        var lexer = scratch.Lexer;
        lexer.Reset(sql, false);
        var tokens = scratch.Tokens;
        while (true)
        {
            var token = lexer.Next();
            if (token.Kind == TokenKind.EndOfFile)
            {
                break;
            }

            tokens.Add(token);
        }

        // Definitions are recognised by their first token alone. An empty statement has nothing to
        // shape.
        if (lexer.HasErrors || tokens.Count == 0 || IsDefinition(tokens[0].Kind))
        {
            // A statement that does not lex is left to the parser, which reports it.
            return null;
        }

        var lifted = scratch.Lifted;
        var openedBy = scratch.OpenedBy;
        // Once VALUES is seen, it counts for the rest of the statement.
        var values = false;
        // Set by BETWEEN until its AND, so that AND is told apart from a logical one.
        var lookup = false;
        var betweenUpper = false;
        var temporal = false;
        for (var index = 0; index < tokens.Count; index++)
        {
            var token = tokens[index];

            // Literals inside a FOR SYSTEM_TIME clause stay text until the clause ends.
            if (token.Kind == TokenKind.SystemTime)
            {
                temporal = true;
                continue;
            }

            // The clause ends at the first token outside its allowed set.
            if (temporal && !BelongsToTemporalClause(token.Kind))
            {
                temporal = false;
            }

            switch (token.Kind)
            {
                case TokenKind.LeftParen:
                    // Remembers what opened each group, so an IN list or a VALUES row can be
                    // recognised. At the start, EndOfFile stands for nothing.
                    openedBy.Push(index > 0 ? tokens[index - 1].Kind : TokenKind.EndOfFile);
                    continue;
                case TokenKind.RightParen:
                    // An unmatched closing parenthesis is ignored rather than reported.
                    if (openedBy.Count > 0)
                    {
                        openedBy.Pop();
                    }

                    continue;
                case TokenKind.Values:
                    values = true;
                    continue;

                // The AND that follows a BETWEEN marks the literal after it as the range's
                // upper bound.
                case TokenKind.Between:
                    betweenUpper = false;
                    lookup = true;
                    continue;
                case TokenKind.And:
                    if (lookup)
                    {
                        lookup = false;
                        betweenUpper = true;
                        continue;
                    }

                    // Any other AND falls through and, not being a literal, is skipped below.
                    break;
            }

            if (!IsLiftable(token.Kind) || temporal)
            {
                // Only a sign may stand between the range's AND and its upper bound.
                if (token.Kind != TokenKind.Minus)
                {
                    betweenUpper = false;
                }

                continue;
            }

            // A minus that is a sign rather than a subtraction lifts with its literal.
            var negation = IsNegation(tokens, index);
            // For a signed literal the span starts at the minus, so the minus is replaced along
            // with the digits.
            var start = negation ? index - 1 : index;
            if (!IsEligible(tokens, start, index, openedBy, values, betweenUpper))
            {
                // betweenUpper marks only the first literal after the range's AND, lifted or not.
                betweenUpper = false;
                continue;
            }

            betweenUpper = false;
            lifted.Add(negation
                ? (tokens[start].Span.To(token.Span), Negate(token.Value))
                : (token.Span, token.Value));
        }

        if (lifted.Count == 0)
        {
            return null;
        }

        // The statement's text with each lifted literal replaced by its parameter's name.
        var key = scratch.Key;
        var copied = 0;
        for (var index = 0; index < lifted.Count; index++)
        {
            var item = lifted[index];
            var span = item.Span;
            key.Append(sql, copied, span.Start - copied).Append(ParameterPrefix).Append(index);
            copied = span.End;
        }

        key.Append(sql, copied, sql.Length - copied);

        // Then each lifted value's type code, after a separator.
        var textLength = key.Length;
        for (var index = 0; index < lifted.Count; index++)
        {
            // The type codes keep "a = 1" and "a = 'x'" on different keys though their text is the
            // same.
            key.Append('|').Append((int)lifted[index].Value.TypeCode);
        }

        var candidate = _lastKey;
        // A matching key reuses the previous string, so repeating a statement's shape allocates no
        // new key.
        var cached = candidate is not null && KeyMatches(key, candidate) ? candidate : key.ToString();
        _lastKey = cached;

        // The first shape a thread takes reuses its per-thread instance; shapes taken while
        // that one is still out are new.
        var key2 = cached;
        if (lifted.Count == 1)
        {
            // The depth counts new instances too, so releases pair up with takes. A pooled shape
            // is rewritten by this thread's next Of once the depth is back at zero, so it must not
            // be used after its release. Release acts on the calling thread's state.
            if (_tlsPooledDepth == 0)
            {
                var single = _tlsSingle ?? (_tlsSingle = new StatementShape());
                single.ResetSingle(key2, textLength, lifted[0].Value);
                _tlsPooledDepth = 1;
                return single;
            }

            _tlsPooledDepth++;
            return new StatementShape(key2, textLength, lifted[0].Value);
        }

        if (lifted.Count == 2)
        {
            if (_tlsPooledDepth == 0)
            {
                var pair = _tlsPair ?? (_tlsPair = new StatementShape());
                pair.ResetPair(key2, textLength, lifted[0].Value, lifted[1].Value);
                _tlsPooledDepth = 1;
                return pair;
            }

            _tlsPooledDepth++;
            return new StatementShape(key2, textLength, [lifted[0].Value, lifted[1].Value]);
        }

        if (_tlsPooledDepth == 0)
        {
            var result = _tlsMany ?? (_tlsMany = new StatementShape());
            result.ResetMany(key2, textLength, lifted);
            _tlsPooledDepth = 1;
            return result;
        }

        _tlsPooledDepth++;
        var values2 = new ElvitiaValue[lifted.Count];
        for (var index = 0; index < lifted.Count; index++)
        {
            values2[index] = lifted[index].Value;
        }

        return new StatementShape(key2, textLength, values2);
    }

    /// <summary>
    /// Whether <paramref name="candidate"/> is exactly <paramref name="built"/>'s text.
    /// </summary>
    /// <remarks>
    /// Lets the previous key be reused without building a new string when it matches.
    /// </remarks>
    /// <param name="built">The key's characters as built for this statement.</param>
    /// <param name="candidate">The key a previous statement built.</param>
    /// <returns>Whether the two are character-for-character the same.</returns>
    private static bool KeyMatches(StringBuilder built, string candidate)
    {
        if (built.Length != candidate.Length)
        {
            return false;
        }

        for (var index = 0; index < candidate.Length; index++)
        {
            if (built[index] != candidate[index])
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsDefinition(TokenKind kind)
    {
        switch (kind)
        {
            case TokenKind.Alter:
            case TokenKind.Create:
            case TokenKind.Deny:
            case TokenKind.Drop:
            case TokenKind.Grant:
            case TokenKind.Revoke:
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Whether a token may appear inside a <c>FOR SYSTEM_TIME</c> clause.
    /// </summary>
    /// <param name="kind">The token's kind.</param>
    /// <returns>Whether the clause goes on past this token.</returns>
    private static bool BelongsToTemporalClause(TokenKind kind)
    {
        switch (kind)
        {
            case TokenKind.IntegerLiteral:
            case TokenKind.DecimalLiteral:
            case TokenKind.FloatLiteral:
            case TokenKind.StringLiteral:
            case TokenKind.BinaryLiteral:

            case TokenKind.LeftParen:
            case TokenKind.RightParen:
            case TokenKind.Comma:

            case TokenKind.All:
            case TokenKind.And:
            case TokenKind.As:
            case TokenKind.Between:
            case TokenKind.Contained:
            case TokenKind.From:
            case TokenKind.In:
            case TokenKind.Of:
            case TokenKind.To:
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Whether a literal may become a parameter.
    /// </summary>
    /// <param name="kind">The token's kind.</param>
    /// <returns>Whether the kind is a number, string or binary literal.</returns>
    private static bool IsLiftable(TokenKind kind)
    {
        return kind is TokenKind.IntegerLiteral
            or TokenKind.DecimalLiteral
            or TokenKind.FloatLiteral
            or TokenKind.StringLiteral
            or TokenKind.BinaryLiteral;
    }

    /// <summary>
    /// Whether the minus before <paramref name="index"/> is the sign of the literal at
    /// <paramref name="index"/> rather than a subtraction.
    /// </summary>
    /// <param name="tokens">The statement's tokens.</param>
    /// <param name="index">The literal's position.</param>
    /// <returns>Whether the minus lifts with the literal after it.</returns>
    private static bool IsNegation(IReadOnlyList<Token> tokens, int index)
    {
        if (index == 0 || tokens[index - 1].Kind != TokenKind.Minus)
        {
            return false;
        }

        // A minus that starts the statement can only be a sign.
        if (index == 1)
        {
            return true;
        }

        // After something that ends an operand, the minus is a subtraction.
        return !EndsAnOperand(tokens[index - 2].Kind);
    }

    /// <summary>
    /// Whether a token can end a value expression — a name, a literal, or a closing
    /// parenthesis, after which a <c>-</c> means subtraction.
    /// </summary>
    /// <param name="kind">The token.</param>
    /// <returns>Whether a minus after it is subtraction.</returns>
    private static bool EndsAnOperand(TokenKind kind)
    {
        return kind is TokenKind.Identifier
            or TokenKind.QuotedIdentifier
            or TokenKind.IntegerLiteral
            or TokenKind.DecimalLiteral
            or TokenKind.FloatLiteral
            or TokenKind.StringLiteral
            or TokenKind.BinaryLiteral
            or TokenKind.RightParen;
    }

    private static ElvitiaValue Negate(ElvitiaValue value)
    {
        // Only numeric codes flip sign. Any other value is returned as it is.
        return value.TypeCode switch
        {
            ElvitiaTypeCode.Int64 => ElvitiaValue.FromInt64(-value.AsInt64),
            ElvitiaTypeCode.Double => ElvitiaValue.FromDouble(-value.AsDouble),
            ElvitiaTypeCode.Decimal => ElvitiaValue.FromDecimal(-value.AsDecimal),
            _ => value,
        };
    }

    /// <summary>Whether a literal may become a parameter.</summary>
    /// <param name="tokens">The statement's tokens.</param>
    /// <param name="index">The first token of the span being lifted — the minus, for a
    /// negative literal, the literal otherwise.</param>
    /// <param name="last">The literal's position.</param>
    /// <param name="openedBy">For each open parenthesis, the kind of the token before it.</param>
    /// <param name="sawValues">Whether <c>VALUES</c> has been seen in this statement.</param>
    /// <param name="betweenUpper">Whether this literal is a range's upper bound.</param>
    /// <returns>Whether the literal is a value that may be lifted.</returns>
    private static bool IsEligible(IReadOnlyList<Token> tokens, int index, int last, Stack<TokenKind> openedBy, bool sawValues, bool betweenUpper)
    {
        // A literal followed by an operator is part of a larger expression, as in "a = 1 + 2", and
        // stays text. A closing parenthesis, comma or semicolon ends it.
        if (last + 1 < tokens.Count)
        {
            var following = tokens[last + 1];
            if (ContinuesAnExpression(following.Kind))
            {
                return false;
            }
        }

        if (index > 0)
        {
            var precedingOperator = tokens[index - 1];
            // After a comparison, the answer is final: none of the checks below apply.
            if (IsComparison(precedingOperator.Kind))
            {
                // `1 = 1` compares two values; the second is not the operand.
                return !IsBareLiteral(tokens, index - 2);
            }
        }

        // Either bound of a BETWEEN.
        if (betweenUpper || (index > 0 && tokens[index - 1].Kind == TokenKind.Between))
        {
            return true;
        }

        // An item of an IN list.
        if (openedBy.Count > 0 && openedBy.Peek() is TokenKind.In)
        {
            return true;
        }

        // An item of a VALUES row.
        if (sawValues && openedBy.Count > 0)
        {
            var enclosing = openedBy.Peek();
            if (enclosing is TokenKind.LeftParen or TokenKind.Comma or TokenKind.Values)
            {
                return true;
            }
        }

        // Literals anywhere else, such as a select list or a function's arguments, stay text.
        return false;
    }

    private static bool IsBareLiteral(IReadOnlyList<Token> tokens, int index)
    {
        if (index < 0 || !IsLiftable(tokens[index].Kind))
        {
            return false;
        }

        // A literal after an operator is part of an expression. In "a + 1 = 1" the right side is
        // therefore still lifted.
        return index == 0 || !ContinuesAnExpression(tokens[index - 1].Kind);
    }

    private static bool ContinuesAnExpression(TokenKind kind)
    {
        // Relies on every punctuation kind lying in the IsPunctuation range.
        return kind.IsPunctuation() && kind is not (TokenKind.RightParen or TokenKind.Comma or TokenKind.Semicolon);
    }

    private static bool IsComparison(TokenKind kind)
    {
        return kind is TokenKind.Equal
            or TokenKind.NotEqual
            or TokenKind.Less
            or TokenKind.Greater
            or TokenKind.LessOrEqual
            or TokenKind.GreaterOrEqual;
    }

    /// <summary>The names of the first 32 lifted values.</summary>
    private static readonly string[] Names = Enumerable.Range(0, 32).Select(Compose).ToArray();

    /// <summary>Per-thread working storage for <see cref="Of"/>.</summary>
    private sealed class Scratch
    {
        public void Reset()
        {
            // Clearing keeps each list's capacity for the next call.
            Tokens.Clear();
            OpenedBy.Clear();
            Lifted.Clear();
            Key.Clear();
        }

        public readonly List<Token> Tokens = new List<Token>();
        public readonly Stack<TokenKind> OpenedBy = new Stack<TokenKind>();
        public readonly List<(SourceSpan Span, ElvitiaValue Value)> Lifted = new List<(SourceSpan, ElvitiaValue)>();
        public readonly StringBuilder Key = new StringBuilder();
        public readonly SqlLexer Lexer = new SqlLexer("", false);
    }
}
