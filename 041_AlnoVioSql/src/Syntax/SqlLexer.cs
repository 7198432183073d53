using System.Text;
using AlnoVio.Values;

namespace AlnoVio.Sql.Syntax;

/// <summary>
/// Turns query text into tokens. One pass, no backtracking, and no regular expressions — the
/// same discipline as the path parser for the reason given there: a pattern FSM carries a
/// per-match engine allocation, and lexing is on the hot path of every statement.
///
/// <para>
/// <b>The caller supplies the text, and it must outlive the tokens.</b> A token is a slice of
/// that text, so the lexer never copies a word.
/// </para>
///
/// <para>
/// <b>Errors do not stop the pass.</b> An unknown character or an unterminated string produces
/// an <see cref="TokenKind.Unknown"/> token and a diagnostic, and lexing continues — the parser
/// can then report every problem in one pass instead of the author finding them one rebuild at
/// a time.
/// </para>
/// </summary>
public sealed class SqlLexer
{
    /// <summary>
    /// Not readonly, because Reset points one lexer at new text. The diagnostics list stays null
    /// until the first problem, so a clean statement allocates none.
    /// </summary>
    string _source;
    bool _materialiseNames;
    int _position;
    List<SqlDiagnostic>? _diagnostics;

    /// <param name="materialiseNames">
    /// <para>
    /// <see langword="true"/> (the default, what <see cref="Tokenize"/> returns) gives every
    /// identifier, quoted name and parameter marker a materialised <c>string</c> value on the
    /// token, so the parser and the binder can use the name with no further work.
    /// </para>
    /// <para>
    /// <see langword="false"/> leaves the value of a closed name empty, so the name is read from
    /// the token's slice of the source only where a <c>string</c> is really wanted. Preparing a
    /// statement should not materialise a string per identifier it references, because prepared
    /// statements are cached and reused.
    /// </para>
    /// </param>
    public SqlLexer(string source, bool materialiseNames = true)
    {
        ArgumentNullException.ThrowIfNull(source);

        _source = source;
        _materialiseNames = materialiseNames;
    }

    /// <summary>
    /// Rewinds to the start and drops the old diagnostics, so problems from the previous text never
    /// appear against the new one.
    /// </summary>
    internal void Reset(string source, bool materialiseNames = true)
    {
        ArgumentNullException.ThrowIfNull(source);

        _source = source;
        _materialiseNames = materialiseNames;
        _position = 0;
        _diagnostics = null;
    }

    /// <summary>The text being lexed.</summary>
    public string Source => _source;

    /// <summary>
    /// With nothing reported, this returns a shared empty array rather than a new list.
    /// </summary>
    public IReadOnlyList<SqlDiagnostic> Diagnostics => _diagnostics ?? (IReadOnlyList<SqlDiagnostic>)Array.Empty<SqlDiagnostic>();

    public bool HasErrors => _diagnostics is { Count: > 0 };

    /// <summary>The next token, or <see cref="TokenKind.EndOfFile"/> once the text is exhausted.</summary>
    public Token Next()
    {
        SkipTrivia();

        // Once the text is exhausted, every further call returns this zero-length token at the end
        // of the text.
        if (_position >= _source.Length) return new Token(TokenKind.EndOfFile, SourceSpan.Empty(_source.Length));

        var start = _position;
        var c = _source[_position];

        // `N'...'` is a Unicode literal. ELVITIA strings are already Unicode, so the N is only
        // accepted for the sake of queries that came from SQL Server.
        if ((c == 'N' || c == 'n') && Peek(1) == '\'')
        {
            // The N is consumed here, but start still points at it. The token's span therefore
            // covers N'...', while its value holds only the quoted text. This test must come
            // before the word check, or N would become an identifier followed by a separate
            // string.
            _position++;
            return ScanString(start);
        }

        if (c == '\'') return ScanString(start);
        if (c == '[') return ScanDelimitedName(start, '[', ']');
        if (c == '"') return ScanDelimitedName(start, '"', '"');
        if (c is '@') return ScanAtSigil(start);

        // A dot followed by a digit starts a number, as in .5. Any other dot falls through to the
        // Dot operator.
        if (char.IsAsciiDigit(c) || (c == '.' && char.IsAsciiDigit(Peek(1)))) return ScanNumber(start);
        if (IsIdentifierStart(c)) return ScanWord(start);

        return ScanOperator(start);
    }

    /// <summary>Every token up to and including <see cref="TokenKind.EndOfFile"/>.</summary>
    public IReadOnlyList<Token> Tokenize()
    {
        // Empty text, or text that is all comments, still yields one token: end-of-file.
        var tokens = new List<Token>();

        Token token;
        do { token = Next(); tokens.Add(token); }
        while (token.Kind != TokenKind.EndOfFile);

        return tokens;
    }

    /// <summary>Throws if any lexing problem was found, with the source attached.</summary>
    public void ThrowIfErrors()
    {
        // The list is copied, so the exception's diagnostics stay fixed if this lexer is reset and
        // reused.
        if (_diagnostics is { Count: > 0 })
            throw new SqlSyntaxException(_source, _diagnostics.ToArray());
    }

    // ---- movement ----

    void SkipTrivia()
    {
        while (_position < _source.Length)
        {
            var c = _source[_position];

            // char.IsWhiteSpace also accepts Unicode spaces such as the non-breaking space.
            if (char.IsWhiteSpace(c)) { _position++; continue; }

            // The line comment stops at the line break without consuming it, and the next pass
            // skips the break as whitespace. A comment on the last line runs to the end of the
            // text.
            if (c == '-' && Peek(1) == '-')
            {
                while (_position < _source.Length && _source[_position] is not ('\n' or '\r')) _position++;
                continue;
            }

            if (c == '/' && Peek(1) == '*') { SkipBlockComment(); continue; }

            return;
        }
    }

    // Nested, because a T-SQL batch is commonly commented out a region at a time, and that
    // region often already contains a comment.
    void SkipBlockComment()
    {
        var start = _position;
        var depth = 0;

        while (_position < _source.Length)
        {
            if (_source[_position] == '/' && Peek(1) == '*')
            {
                depth++;
                _position += 2;
            }
            else if (_source[_position] == '*' && Peek(1) == '/')
            {
                depth--;
                _position += 2;

                if (depth == 0) return;
            }
            else _position++;
        }

        Report(SqlErrorCode.UnterminatedComment, new SourceSpan(start, _source.Length - start),
            depth > 1
                ? $"a block comment is not closed — {depth} nested comments are still open"
                : "a block comment is not closed");
    }

    // ---- tokens ----

    Token ScanWord(int start)
    {
        while (_position < _source.Length && IsIdentifierPart(_source[_position])) _position++;

        var span = new SourceSpan(start, _position - start);
        var text = _source.AsSpan(start, span.Length);

        // Keyword tokens carry no value; the kind says everything.
        if (SqlKeywords.TryLookup(text, out var keyword)) return new Token(keyword, span);

        // Materialising here — after the keyword check, so that only a genuine name pays
        // for it.
        return _materialiseNames
            ? new Token(TokenKind.Identifier, span, ElvitiaValue.FromString(text.ToString()))
            : new Token(TokenKind.Identifier, span);
    }

    /// <summary>
    /// Serves both [name] and "name". For a double quote, open and close are the same character, so
    /// "" inside is one quote. For example, [a]]b] names a]b.
    /// </summary>
    Token ScanDelimitedName(int start, char open, char close)
    {
        _position++;

        var name = new StringBuilder();

        while (_position < _source.Length)
        {
            var c = _source[_position];

            if (c != close)
            {
                name.Append(c);
                _position++;
                continue;
            }

            // A doubled closing bracket is one bracket inside the name.
            if (Peek(1) == close) { name.Append(close); _position += 2; continue; }

            _position++;

            var span = new SourceSpan(start, _position - start);
            // The token is still returned after the diagnostic, so the parser sees a name where
            // one was written.
            if (name.Length == 0) Report(SqlErrorCode.EmptyIdentifier, span,
                $"{open}{close} is not a name — a delimited name must contain at least one character");

            return _materialiseNames
                ? new Token(TokenKind.QuotedIdentifier, span, ElvitiaValue.FromString(name.ToString()))
                : new Token(TokenKind.QuotedIdentifier, span);
        }

        Report(SqlErrorCode.UnterminatedIdentifier, new SourceSpan(start, _source.Length - start),
            $"a name opened with {open} is never closed with {close}");

        // The span reaches the end of the text, because the unclosed name swallowed everything
        // after the opening character.
        return new Token(TokenKind.QuotedIdentifier, new SourceSpan(start, _source.Length - start), ElvitiaValue.FromString(name.ToString()));
    }

    Token ScanAtSigil(int start)
    {
        // Checked before any parameter, so @> lexes as one operator, not a marker followed by
        // Greater.
        if (Peek(1) == '?') { _position += 2; return new Token(TokenKind.AtQuestion, new SourceSpan(start, 2)); }
        if (Peek(1) == '>') { _position += 2; return new Token(TokenKind.AtGreater, new SourceSpan(start, 2)); }

        _position++;

        // `@@SPID` and other engine variables start with two sigils.
        if (_position < _source.Length && _source[_position] == '@') _position++;

        var nameStart = _position;
        while (_position < _source.Length && IsIdentifierPart(_source[_position])) _position++;

        var span = new SourceSpan(start, _position - start);

        // A bare @ or @@ with no name after it becomes an Unknown token covering just the sigils.
        if (_position == nameStart)
        {
            Report(SqlErrorCode.MalformedParameterName, span, "a parameter marker must be followed by a name, as in @id");
            return new Token(TokenKind.Unknown, span);
        }

        // The whole marker, sigil included, so the value names the parameter as it was written.
        // A string literal already materialises its value the same way.
        return _materialiseNames
            ? new Token(TokenKind.Variable, span, ElvitiaValue.FromString(_source.Substring(start, span.Length)))
            : new Token(TokenKind.Variable, span);
    }

    Token ScanString(int start)
    {
        _position++;                                    // opening quote

        var text = new StringBuilder();

        while (_position < _source.Length)
        {
            var c = _source[_position];

            if (c != '\'') { text.Append(c); _position++; continue; }

            // A doubled quote is one quote in the value: 'it''s' yields it's.
            if (Peek(1) == '\'') { text.Append('\''); _position += 2; continue; }

            _position++;

            return new Token(TokenKind.StringLiteral,
                new SourceSpan(start, _position - start), ElvitiaValue.FromString(text.ToString()));
        }

        // An unclosed string runs to the end of the text. Everything after the opening quote,
        // comments included, becomes its value, and only end-of-file follows.
        Report(SqlErrorCode.UnterminatedString, new SourceSpan(start, _source.Length - start),
            "a string literal is never closed — a quote inside a string is written as ''");

        // String values are materialised whatever materialiseNames says, because that setting
        // covers names only.
        return new Token(TokenKind.StringLiteral, new SourceSpan(start, _source.Length - start), ElvitiaValue.FromString(text.ToString()));
    }

    Token ScanNumber(int start)
    {
        // Only a leading 0 followed by x counts, and it is tested before any digit is consumed. So
        // 10x5 lexes as 10 followed by the word x5.
        if (_source[_position] == '0' && Peek(1) is 'X' or 'x') return ScanBinary(start);

        while (_position < _source.Length && char.IsAsciiDigit(_source[_position])) _position++;

        var isInteger = true;

        // `1.` is a decimal with nothing after the point, but only when something that could
        // not be a member name follows — `1.x` is a member access and must stay three tokens.
        if (_position < _source.Length && _source[_position] == '.' && char.IsAsciiDigit(Peek(1)))
        {
            // Reached only with a digit after the point. In 1..2 the second test below leaves the
            // first dot unconsumed, because another dot follows it.
            _position++;
            while (_position < _source.Length && char.IsAsciiDigit(_source[_position])) _position++;
            isInteger = false;
        }
        else if (_position < _source.Length && _source[_position] == '.'
                 && !IsIdentifierStart(Peek(1)) && Peek(1) != '.')
        {
            _position++;                                  // `1.` at the end of the text
            isInteger = false;
        }

        var isFloat = false;

        if (_position < _source.Length && _source[_position] is 'E' or 'e')
        {
            var mark = _position;
            _position++;
            if (_position < _source.Length && _source[_position] is '+' or '-') _position++;

            if (_position < _source.Length && char.IsAsciiDigit(_source[_position]))
            {
                while (_position < _source.Length && char.IsAsciiDigit(_source[_position])) _position++;
                isFloat = true;
            }
            else
            {
                // This also covers 1e+ and 1e-. The sign is handed back together with the e.
                _position = mark;                         // `1e` on its own is `1` then a name
            }
        }

        var span = new SourceSpan(start, _position - start);
        var text = _source.AsSpan(start, span.Length);

        if (isFloat)
        {
            // Infinity is an error rather than a value, in keeping with the number model.
            return TryParseFinite(text, out var float_)
                ? new Token(TokenKind.FloatLiteral, span, ElvitiaValue.FromDouble(float_))
                : OutOfRange(span, text);
        }

        // NumberStyles.None admits digits only, with no sign, spaces or separators; a minus is
        // already its own token. A value past long.MaxValue, such as 9223372036854775808, fails
        // here and becomes a decimal literal instead.
        if (isInteger && long.TryParse(text, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var integer))
            return new Token(TokenKind.IntegerLiteral, span, ElvitiaValue.FromInt64(integer));

        // A decimal for anything with a fixed number of digits after the point, because that
        // is what the author wrote and a float would silently change the arithmetic. `0.1`
        // is one tenth, not the nearest double to one tenth.
        if (decimal.TryParse(text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var decimal_))
            return new Token(TokenKind.DecimalLiteral, span, ElvitiaValue.FromDecimal(decimal_));

        // Reached when even decimal cannot hold the digits, above about 7.9 × 10^28. Such a value
        // becomes a double and loses its low digits. Only a value beyond the double range is
        // reported.
        return TryParseFinite(text, out var huge) ? new Token(TokenKind.FloatLiteral, span, ElvitiaValue.FromDouble(huge)) : OutOfRange(span, text);
    }

    // Infinity is an error rather than a value, in keeping with the number model.
    //
    // `double.TryParse` reports <i>true</i> for an exponent too large to represent — it returns +inf
    // for `1E999` — whereas `long.TryParse` reports false for an overflowing integer. The two parsers
    // disagree exactly where this matters, so double must be bounded at the same point integer is:
    // overflow is a false, and a poison value is not handed on.
    static bool TryParseFinite(ReadOnlySpan<char> text, out double value) =>
        double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value)
        && double.IsFinite(value);

    Token OutOfRange(SourceSpan span, ReadOnlySpan<char> text)
    {
        Report(SqlErrorCode.NumberOutOfRange, span, $"'{text}' is too large for any ELVITIA numeric type");
        // The Unknown token keeps the whole literal's span, so lexing resumes after it, not inside
        // it.
        return new Token(TokenKind.Unknown, span);
    }

    Token ScanBinary(int start)
    {
        _position += 2;

        var digits = _position;
        while (_position < _source.Length && char.IsAsciiHexDigit(_source[_position])) _position++;

        var span = new SourceSpan(start, _position - start);

        if (_position - digits == 0)
        {
            Report(SqlErrorCode.MalformedBinaryLiteral, span, "0x must be followed by hexadecimal digits");
            return new Token(TokenKind.Unknown, span);
        }

        // Two hex digits make one byte. 0x1F2A is two bytes, while 0xABC, with three digits, is
        // rejected.
        if ((_position - digits) % 2 != 0)
        {
            Report(SqlErrorCode.MalformedBinaryLiteral, span,
                $"a binary literal needs an even number of hexadecimal digits, and this one has {_position - digits}");
            return new Token(TokenKind.Unknown, span);
        }

        // Cannot throw here, because every character was checked as a hex digit and the count is
        // even.
        var bytes = Convert.FromHexString(_source.AsSpan(digits, _position - digits));
        return new Token(TokenKind.BinaryLiteral, span, ElvitiaValue.FromBinary(bytes));
    }

    Token ScanOperator(int start)
    {
        // Both helpers use start, so each span begins at the operator's first character.
        Token Single(TokenKind kind) { _position++; return new Token(kind, new SourceSpan(start, 1)); }
        Token Double(TokenKind kind) { _position += 2; return new Token(kind, new SourceSpan(start, 2)); }

        var c = _source[_position];
        var next = Peek(1);

        switch (c)
        {
            case '(': return Single(TokenKind.LeftParen);
            case ')': return Single(TokenKind.RightParen);
            case ',': return Single(TokenKind.Comma);
            case ';': return Single(TokenKind.Semicolon);
            case '.': return Single(TokenKind.Dot);
            case '~': return Single(TokenKind.Tilde);
            case '&': return Single(TokenKind.Ampersand);
            case '|': return Single(TokenKind.Pipe);
            case '^': return Single(TokenKind.Caret);
            case '=': return Single(TokenKind.Equal);

            case '*': return next == '=' ? Double(TokenKind.StarEqual) : Single(TokenKind.Star);
            case '/': return next == '=' ? Double(TokenKind.SlashEqual) : Single(TokenKind.Slash);
            case '%': return next == '=' ? Double(TokenKind.PercentEqual) : Single(TokenKind.Percent);
            case '+': return next == '=' ? Double(TokenKind.PlusEqual) : Single(TokenKind.Plus);

            case '-':
                // ->> must be tested before ->, or the three-character operator would never be
                // produced.
                if (next == '>' && Peek(2) == '>') { _position += 3; return new Token(TokenKind.ArrowText, new SourceSpan(start, 3)); }
                if (next == '>') return Double(TokenKind.Arrow);
                return next == '=' ? Double(TokenKind.MinusEqual) : Single(TokenKind.Minus);

            case '<':
                if (next == '=') return Double(TokenKind.LessOrEqual);
                // <> and != both become NotEqual, so rendering either one back gives <>.
                if (next == '>') return Double(TokenKind.NotEqual);
                if (next == '@') return Double(TokenKind.LessAt);
                return Single(TokenKind.Less);

            case '>': return next == '=' ? Double(TokenKind.GreaterOrEqual) : Single(TokenKind.Greater);

            case '!':
                if (next == '=') return Double(TokenKind.NotEqual);
                // A lone ! is not an operator. break falls through to the unexpected-character
                // report.
                break;

            case ':':
                return next == ':' ? Double(TokenKind.ColonColon) : Single(TokenKind.Colon);
        }

        // Exactly one character is consumed, so every call to Next advances and bad input can
        // never stall the lexer.
        _position++;

        var span = new SourceSpan(start, 1);
        Report(SqlErrorCode.UnexpectedCharacter, span, $"'{c}' cannot start anything in a ELVITIA statement");
        return new Token(TokenKind.Unknown, span);
    }

    // ---- helpers ----

    char Peek(int offset)
    {
        var at = _position + offset;
        // Past the end it answers '\0', which none of the callers' tests match, so a lookahead off
        // the end simply fails.
        return at < _source.Length ? _source[at] : '\0';
    }

    void Report(SqlErrorCode code, SourceSpan span, string message) =>
        (_diagnostics ??= new List<SqlDiagnostic>()).Add(new SqlDiagnostic(code, span, message));

    /// <summary>
    /// char.IsLetter admits any Unicode letter, not just ASCII. Digits and $ may only follow the
    /// first character.
    /// </summary>
    static bool IsIdentifierStart(char c) => char.IsLetter(c) || c == '_';

    static bool IsIdentifierPart(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '$';
}
