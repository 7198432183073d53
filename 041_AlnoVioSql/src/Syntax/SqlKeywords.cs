using System.Collections.Frozen;

namespace AlnoVio.Sql.Syntax;

/// <summary>
/// The reserved words, and the comparer that finds them.
///
/// <para>
/// Two details keep this both fast and correct.
/// </para>
///
/// <para>
/// <b>Lookup borrows.</b> The lexer identifies every word in a statement, and a word that is not
/// a keyword is the <em>common</em> case. The obvious implementation — upper-case the text and
/// probe a dictionary — therefore allocates for every identifier in every query, and GC for that
/// happens on the hottest path in the engine. So the table is a frozen dictionary read through
/// its alternate lookup: it is probed with the <b>characters in place</b>, having copied
/// nothing. The word is copied into a <c>string</c> only when it genuinely becomes a name.
/// </para>
///
/// <para>
/// <b>Matching is culture-invariant.</b> Words are upper-cased only so the language can be
/// written in any case — the matching itself never consults a culture, because a keyword that
/// meant a different thing under a Turkish locale would be a bug nobody could reproduce. Only
/// the twenty-six letters of <c>A</c>–<c>Z</c> upper-case: the language has nothing outside
/// them.
/// </para>
/// </summary>
public static class SqlKeywords
{
    /// <summary>
    /// Entries go in through the indexer, so a repeated spelling, in any letter case since the
    /// comparer folds, silently replaces the earlier one instead of throwing. The same comparer is
    /// passed again to ToFrozenDictionary, because the span lookup below exists only through it.
    /// EXEC, PROC and TRAN share a kind with their long spellings, so Text can render only one of
    /// each pair.
    /// </summary>
    static readonly FrozenDictionary<string, TokenKind> Words = new Dictionary<string, TokenKind>(AsciiIgnoreCaseComparer.Instance)
    {
        ["ADD"] = TokenKind.Add,
        ["ALL"] = TokenKind.All,
        ["ALTER"] = TokenKind.Alter,
        ["AND"] = TokenKind.And,
        ["ANY"] = TokenKind.Any,
        ["APPLY"] = TokenKind.Apply,
        ["AS"] = TokenKind.As,
        ["ASC"] = TokenKind.Asc,
        ["BEGIN"] = TokenKind.Begin,
        ["BETWEEN"] = TokenKind.Between,
        ["BREAK"] = TokenKind.Break,
        ["BY"] = TokenKind.By,
        ["CASE"] = TokenKind.Case,
        ["CONTINUE"] = TokenKind.Continue,
        ["CAST"] = TokenKind.Cast,
        ["COLLATE"] = TokenKind.Collate,
        ["COLLECTION"] = TokenKind.Collection,
        ["COMMIT"] = TokenKind.Commit,
        ["CONSTRAINT"] = TokenKind.Constraint,
        ["CHECK"] = TokenKind.Check,
        ["CONTAINED"] = TokenKind.Contained,
        ["CREATE"] = TokenKind.Create,
        ["CROSS"] = TokenKind.Cross,
        ["DECLARE"] = TokenKind.Declare,
        ["DEFAULT"] = TokenKind.Default,
        ["DELETE"] = TokenKind.Delete,
        ["DENY"] = TokenKind.Deny,
        ["DESC"] = TokenKind.Desc,
        ["DISTINCT"] = TokenKind.Distinct,
        ["DOCUMENT"] = TokenKind.Document,
        ["DROP"] = TokenKind.Drop,
        ["ELSE"] = TokenKind.Else,
        ["END"] = TokenKind.End,
        ["ESCAPE"] = TokenKind.Escape,
        ["EXCEPT"] = TokenKind.Except,
        ["EXEC"] = TokenKind.Execute,
        ["EXECUTE"] = TokenKind.Execute,
        ["EXISTS"] = TokenKind.Exists,
        ["FALSE"] = TokenKind.False,
        ["FOR"] = TokenKind.For,
        ["FROM"] = TokenKind.From,
        ["FULL"] = TokenKind.Full,
        ["FUNCTION"] = TokenKind.Function,
        ["GRANT"] = TokenKind.Grant,
        ["GROUP"] = TokenKind.Group,
        ["HAVING"] = TokenKind.Having,
        ["IF"] = TokenKind.If,
        ["IN"] = TokenKind.In,
        ["INDEX"] = TokenKind.Index,
        ["INNER"] = TokenKind.Inner,
        ["INSERT"] = TokenKind.Insert,
        ["INTERSECT"] = TokenKind.Intersect,
        ["INTO"] = TokenKind.Into,
        ["IS"] = TokenKind.Is,
        ["JOIN"] = TokenKind.Join,
        ["KEY"] = TokenKind.Key,
        ["LEFT"] = TokenKind.Left,
        ["LIKE"] = TokenKind.Like,
        ["MERGE"] = TokenKind.Merge,
        ["NOT"] = TokenKind.Not,
        ["NULL"] = TokenKind.Null,
        ["OF"] = TokenKind.Of,
        ["OFFSET"] = TokenKind.Offset,
        ["ON"] = TokenKind.On,
        ["OR"] = TokenKind.Or,
        ["ORDER"] = TokenKind.Order,
        ["OUTER"] = TokenKind.Outer,
        ["OVER"] = TokenKind.Over,
        ["POINT"] = TokenKind.Point,
        ["FOREIGN"] = TokenKind.Foreign,
        ["PRIMARY"] = TokenKind.Primary,
        ["REFERENCES"] = TokenKind.References,
        ["PROC"] = TokenKind.Procedure,
        ["PROCEDURE"] = TokenKind.Procedure,
        ["RESTORE"] = TokenKind.Restore,
        ["RETURN"] = TokenKind.Return,
        ["RETURNING"] = TokenKind.Returning,
        ["RETURNS"] = TokenKind.Returns,
        ["REVOKE"] = TokenKind.Revoke,
        ["RIGHT"] = TokenKind.Right,
        ["ROLLBACK"] = TokenKind.Rollback,
        ["SAVEPOINT"] = TokenKind.Savepoint,
        ["SELECT"] = TokenKind.Select,
        ["SET"] = TokenKind.Set,
        ["SOME"] = TokenKind.Some,
        ["SYSTEM_TIME"] = TokenKind.SystemTime,
        ["TABLE"] = TokenKind.Table,
        ["THEN"] = TokenKind.Then,
        ["TO"] = TokenKind.To,
        ["TOP"] = TokenKind.Top,
        ["TRAN"] = TokenKind.Transaction,
        ["TRANSACTION"] = TokenKind.Transaction,
        ["TRUE"] = TokenKind.True,
        ["TRY_CAST"] = TokenKind.TryCast,
        ["UNION"] = TokenKind.Union,
        ["UNIQUE"] = TokenKind.Unique,
        ["UPDATE"] = TokenKind.Update,
        ["VALUES"] = TokenKind.Values,
        ["VIEW"] = TokenKind.View,
        ["WHEN"] = TokenKind.When,
        ["WHERE"] = TokenKind.Where,
        ["WHILE"] = TokenKind.While,
        ["WITH"] = TokenKind.With,
    }.ToFrozenDictionary(AsciiIgnoreCaseComparer.Instance);

    /// <summary>
    /// Must stay declared after Words. Static field initialisers run in textual order, so moving it
    /// above would read a table that is still null. GetAlternateLookup also throws during type
    /// initialisation if the comparer stops implementing the span interface.
    /// </summary>
    static readonly FrozenDictionary<string, TokenKind>.AlternateLookup<ReadOnlySpan<char>> WordLookup
        = Words.GetAlternateLookup<ReadOnlySpan<char>>();

    /// <summary>
    /// Looks a word up <b>without allocating</b>, because this is called for every word the
    /// lexer meets.
    /// </summary>
    public static bool TryLookup(ReadOnlySpan<char> text, out TokenKind kind) =>
        WordLookup.TryGetValue(text, out kind);

    /// <summary>How many keywords the language has, each alternate spelling counted once.</summary>
    public static int Count => 100;

    /// <summary>
    /// Compares words case-insensitively over the twenty-six letters only, and hashes them
    /// without allocating.
    ///
    /// <para>
    /// <b>Culture-invariance is deliberate, not an omission.</b> A case-insensitive comparer
    /// that used the current culture would mean a keyword is a different thing on a machine set
    /// to Turkish — where "i" upper-cases to "İ" — and the bug would be invisible on a developer
    /// machine. A language's keywords must be one thing everywhere, and they are, because only
    /// <c>A</c> through <c>Z</c> participate: the language has nothing else.
    /// </para>
    ///
    /// <para>
    /// Hashing folds each character through <see cref="Fold"/> rather than calling
    /// <c>ToUpperInvariant</c>, so nothing is allocated, the lower-case letters are the only
    /// thing that moves, and <c>A</c> collides with <c>a</c> as it must. Every other code unit
    /// is untouched.
    /// </para>
    /// </summary>
    public sealed class AsciiIgnoreCaseComparer
            : IEqualityComparer<string>, IAlternateEqualityComparer<ReadOnlySpan<char>, string>
    {
        public static readonly AsciiIgnoreCaseComparer Instance = new();

        /// <summary>
        /// One shared instance. Equality depends on no instance state.
        /// </summary>
        AsciiIgnoreCaseComparer() { }

        /// <summary>
        /// Only a to z move. For example, 'q' is 113, and 113 − 97 + 65 = 81, which is 'Q', so
        /// "select" and "SELECT" fold to the same characters. Non-ASCII letters are never folded,
        /// so a word spelled with a dotted capital İ never matches IF.
        /// </summary>
        public static char Fold(char c) =>
            c is >= 'a' and <= 'z' ? (char)(c - 'a' + 'A') : c;

        public bool Equals(string? x, string? y)
        {
            // Two nulls are equal and one null is not. Non-null strings go through the span
            // comparison, so both overloads agree.
            if (x is null || y is null) return x is null && y is null;
            return Equals(x.AsSpan(), y);
        }

        public bool Equals(ReadOnlySpan<char> alternate, string other)
        {
            // Folding never changes length, so unequal lengths can never be equal. The check also
            // keeps the loop from indexing past the end of other.
            if (other is null || alternate.Length != other.Length) return false;

            for (var i = 0; i < alternate.Length; i++)
                if (Fold(alternate[i]) != Fold(other[i])) return false;

            return true;
        }

        /// <summary>
        /// Must hash exactly as the span overload does. Otherwise a word stored as a string would
        /// be missed when probed with a span.
        /// </summary>
        public int GetHashCode(string obj) => GetHashCode(obj.AsSpan());

        public int GetHashCode(ReadOnlySpan<char> alternate)
        {
            // FNV-1a, folded per character — the type's default string hash mixes in the
            // runtime's own seed, which would make a word the lexer does not recognise produce a
            // different hash in every process. A query's behaviour must not depend on which run
            // it was.
            uint hash = 2166136261;

            // 2166136261 and 16777619 are the 32-bit FNV offset basis and prime. The
            // multiplication overflows uint and wraps, which the hash depends on. It runs in the
            // default unchecked context; inside a checked block it would throw on ordinary words.
            foreach (var c in alternate)
                hash = (hash ^ Fold(c)) * 16777619;

            // The cast keeps the bit pattern, so hashes at or above 2^31 come out negative, which
            // dictionaries accept.
            return (int)hash;
        }

        /// <summary>
        /// Runs only when a word is added through an alternate lookup. Lookups never build a
        /// string.
        /// </summary>
        public string Create(ReadOnlySpan<char> alternate) => alternate.ToString();
    }

    /// <summary>
    /// The source text of a token.
    ///
    /// <para>
    /// <b>Used by diagnostics, and by generation.</b> Rendering a token back out says what the
    /// query was, which is something an error message needs.
    /// </para>
    /// </summary>
    public static string Text(TokenKind kind) => kind switch
    {
        TokenKind.LeftParen => "(",
        TokenKind.RightParen => ")",
        TokenKind.Comma => ",",
        TokenKind.Semicolon => ";",
        TokenKind.Dot => ".",
        TokenKind.Star => "*",
        TokenKind.Plus => "+",
        TokenKind.Minus => "-",
        TokenKind.Slash => "/",
        TokenKind.Percent => "%",
        TokenKind.Equal => "=",
        TokenKind.NotEqual => "<>",
        TokenKind.Less => "<",
        TokenKind.LessOrEqual => "<=",
        TokenKind.Greater => ">",
        TokenKind.GreaterOrEqual => ">=",
        TokenKind.Ampersand => "&",
        TokenKind.Pipe => "|",
        TokenKind.Caret => "^",
        TokenKind.Tilde => "~",
        TokenKind.ColonColon => "::",
        TokenKind.Colon => ":",
        TokenKind.PlusEqual => "+=",
        TokenKind.MinusEqual => "-=",
        TokenKind.StarEqual => "*=",
        TokenKind.SlashEqual => "/=",
        TokenKind.PercentEqual => "%=",
        TokenKind.Arrow => "->",
        TokenKind.ArrowText => "->>",
        TokenKind.AtQuestion => "@?",
        TokenKind.AtGreater => "@>",
        TokenKind.LessAt => "<@",
        TokenKind.Execute => "EXECUTE",       // also names EXEC
        TokenKind.SystemTime => "SYSTEM_TIME",
        TokenKind.TryCast => "TRY_CAST",
        TokenKind.Transaction => "TRANSACTION", // also names TRAN
        _ when kind.IsKeyword() => kind.ToString().ToUpperInvariant(),
        _ => kind.ToString(),
    };
}
