using System;
using System.Collections.Generic;
using System.Linq;
using Brabevex.Engine.Grammar.DependencyParser;
using Brabevex.Engine.Language;

namespace Brabevex.Engine.Reason.Understanding;

/// <summary>
/// The read of a TEXT-COUNT QUESTION — "how many letters are in the word cat?", "how many words is in
/// my story?" — asking not a word's duration or a unit bridge but its own SPELLING or WORD-TOTAL.
///
/// <para>"How many LETTERS are IN <b>the word cat</b>?" and "How many words is IN <b>my story</b>?" share a
/// shape: a counted noun, then the "in" scope, then the text the question ASKS ABOUT. The scope is found by
/// <see cref="HowManyAsk.CasedScope(DependencyTree, int, System.Collections.Generic.ISet{string})"/>, and
/// everything from its case token on is the text to count.</para>
/// </summary>
public sealed record TextCountQuery(TextCountOp Op, string Target, char Letter = '\0')
{
    // The case scope: "in the word cat", "in my story".
    private static readonly HashSet<string> In = new(StringComparer.Ordinal) { "in" };

    /// <summary>
    /// Read a TEXT-COUNT QUESTION, or <see langword="null"/>. 3 tokens minimum: a count, a scope, and
    /// a tail to count about.
    /// </summary>
    public static TextCountQuery Read(ILanguage lang, string question)
    {
        ArgumentNullException.ThrowIfNull(lang);
        ArgumentNullException.ThrowIfNull(question);

        // The question is trimmed of whitespace and sentence terminators before splitting, so a
        // trailing "?" never becomes a token of the counted text.
        IReadOnlyList<string> words = lang.SplitWords(lang.TrimSentenceTerminators(question.Trim()));
        // Fewer than three tokens cannot hold a counted noun, an "in" scope and a text after it,
        // so no parse is attempted.
        if (words.Count < 3) return null;

        var tree = new DependencyTree(DependencyPipeline.Parse(words));

        // Two shapes, one classification: the counted noun under a "how many", or a glued token whose
        // counted noun the library reads off for us.
        string counted;
        int countedAt, scope, target;
        if (HowManyAsk.Counted(tree) is int ci)
        {
            // Both branches must set countedAt, because the scope search below excludes that token
            // when looking for the "in" phrase.
            counted = tree.Surface(ci); countedAt = ci;
        }
        else if (HowManyAsk.GluedClitic(tree) is { } glued)
        {
            // The glued form carries the counted noun as text, so counted comes from Item2 rather
            // than from a tree surface.
            counted = glued.Item2;
            countedAt = glued.Item1;
        }
        else return null;

        // The scope ("in my story" / "in the word cat") must be PRESENT and its case token must lie
        // inside the question.
        if (HowManyAsk.CasedScope(tree, countedAt, In) is not int s || HowManyAsk.CaseToken(tree, s, In) is not int t || t >= words.Count) return null;
        // The target index also bounds the Skip below; the earlier check keeps it inside the word
        // list, so the joined phrase is never built from an empty tail.
        scope = s; target = t;

        // Rebuilt from the TOKENIZED STREAM, not sliced from the surface.
        var targetPhrase = string.Join(' ', words.Skip(target));
        // Joining the split words with single spaces normalizes spacing, for example "the  word
        // cat" becomes "the word cat" for counting.
        return targetPhrase.Length == 0 ? null : Classify(counted, targetPhrase);
    }

    /// <summary>
    /// Map the counted noun onto the op it asks for: letters/characters, words, or — when the counted noun
    /// is itself a single letter — that letter, read by <see cref="TryLetter"/>.
    /// </summary>
    private static TextCountQuery Classify(string counted, string target) => counted switch
    {
        "letter" or "letters" or "character" or "characters" => new TextCountQuery(TextCountOp.Letters, target),
        "word" or "words" => new TextCountQuery(TextCountOp.Words, target),
        _ when TryLetter(counted, out var ch) => new TextCountQuery(TextCountOp.Char, target, ch),
        _ => null,
    };

    /// <summary>
    /// The LETTER the counted noun names — "<c>r's</c>", "<c>rs</c>" or a bare "<c>r</c>".
    /// </summary>
    private static bool TryLetter(string s, out char ch)
    {
        ch = '\0';
        var core = s;
        // "r's" becomes "r"; this check runs first so the two-letter plural rule below never sees
        // an apostrophe form.
        if (core.EndsWith("'s", StringComparison.Ordinal)) core = core[..^2];
        else if (core.Length == 2 && core[1] == 's') core = core[..1];  // bare "rs" — the plural of a letter
        // The letter keeps its case as written, and digits or symbols are rejected.
        if (core.Length == 1 && char.IsLetter(core[0])) { ch = core[0]; return true; }
        return false; // "letter", "character", and the like carry no letter
    }
}
