/*
 * Turns a token sequence into sentence-cased text. Each token's surface is resolved through the
 * compound store or the vocabulary, empty surfaces are dropped, and the rest are joined with
 * spacing rules that keep punctuation, contractions and clock times tight. The language decides
 * which surfaces end a sentence and which are names to capitalise. The first word, and each word
 * after a terminal, is capitalised, and a period is added when the text does not already end in a
 * terminal.
 */
using System.Text;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Decode;

/// <summary>
/// L3 word-level token render: resolves surface strings and uses <see cref="ILanguage"/>
/// for casing/punctuation. Proper nouns stay Title-case; bare capitalised residue is lowercased.
/// </summary>
public static class TokenRender
{
    public static string Render(
        System.Collections.Generic.IReadOnlyList<Tokens.TokenId> seq,
        Vocab.Vocab vocab,
        CompoundStore compounds,
        ILanguage language)
    {
        System.ArgumentNullException.ThrowIfNull(seq);
        System.ArgumentNullException.ThrowIfNull(vocab);
        System.ArgumentNullException.ThrowIfNull(compounds);
        System.ArgumentNullException.ThrowIfNull(language);

        // Empty surfaces are dropped before neighbours are computed, so prev and next below skip
        // them.
        var surfaces = new System.Collections.Generic.List<string>(seq.Count);
        foreach (var t in seq)
        {
            var s = ResolveSurface(t, vocab, compounds);
            if (s.Length > 0)
                surfaces.Add(s);
        }

        var sb = new StringBuilder();
        var sentenceStart = true;

        for (var i = 0; i < surfaces.Count; i++)
        {
            var surface = surfaces[i];
            var prev = i > 0 ? surfaces[i - 1] : null;
            var next = i + 1 < surfaces.Count ? surfaces[i + 1] : null;

            // Terminals are appended before the spacing check, so they never get a leading space,
            // and the word after them is capitalised.
            if (language.IsSentenceTerminal(surface))
            {
                sb.Append(surface);
                sentenceStart = true;
                continue;
            }

            if (sb.Length > 0 && sb[^1] != ' ')
            {
                if (NeedsLeadingSpace(sb, surface, prev))
                    sb.Append(' ');
            }

            if (sentenceStart || language.ShouldCapitalizeAsName(surface, prev, next))
                sb.Append(CapitalizeFirst(surface));
            else
                sb.Append(surface);

            sentenceStart = false;
        }

        if (sb.Length > 0)
        {
            // Example: surfaces 'the', 'cat', 'sat' become 'The cat sat.'; if every surface
            // resolves empty the builder stays empty and an empty string is returned.
            var last = sb[^1].ToString();
            if (!language.IsSentenceTerminal(last))
                sb.Append('.');
        }

        return sb.ToString();
    }

    private static string ResolveSurface(Tokens.TokenId t, Vocab.Vocab vocab, CompoundStore compounds)
    {
        var id = t.SurfaceId;
        // Precedence: a compound's display wins, then a proper-noun-like display, then a display
        // with an inner capital, else the plain surface.
        var entry = compounds.Get(id);
        if (entry is not null)
            return entry.Display;
        // Proper-noun-like entries keep their display casing.
        if (vocab.IsProperNounLike(id))
            return vocab.Display(id);
        // Keep the display form when it carries capitals after the first character;
        // otherwise fall back to the normalised surface.
        var display = vocab.Display(id);
        // Starts at index 1, so a display whose only capital is its first letter, like 'Cat',
        // falls back to the surface 'cat' and is capitalised later only by sentence or name rules.
        for (var i = 1; i < display.Length; i++)
        {
            if (char.IsUpper(display[i]))
                return display;
        }
        return vocab.Surface(id);
    }

    private static bool NeedsLeadingSpace(StringBuilder sb, string surface, string? prev)
    {
        var ch = surface[0];
        if (ch == '\'')
            return false;                    // possessive/contraction: "Arthur's"
        if (surface.Length == 1 && ",;:.!?)]}%".IndexOf(ch) >= 0)
            return false;
        // Example: surfaces '7', ':', '30' render as '7:30', because ':' takes no space, and for
        // '30' the previous surface is ':' and the character before it in the builder is '7'.
        if (char.IsDigit(ch) && prev == ":" && sb.Length >= 2 && char.IsDigit(sb[^2]))
            return false;                    // "7:30" rather than "7 : 30"
        if (prev is "(" or "[" or "{")
            return false;
        return true;
    }

    private static string CapitalizeFirst(string s)
    {
        if (s.Length == 0) return s;
        var f = s[0];
        // Only ASCII a-z is raised; a surface starting with any other character, such as 'é', is
        // returned unchanged.
        if (f is >= 'a' and <= 'z')
        {
            var up = char.ToUpperInvariant(f);
            return string.Concat(stackalloc char[] { up }, s[1..]);
        }
        return s;
    }
}
