using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Grammar;

/// <summary>
/// Display-string lookups for v3 compound phrases.
/// </summary>
public static class TripleHelpers
{
    /// <summary>
    /// Resolve a TokenId to its canonical display string. Compound
    /// <see cref="CompoundKind.ProperNoun"/> /
    /// <see cref="CompoundKind.AtLoc"/> /
    /// <see cref="CompoundKind.Collective"/> /
    /// <see cref="CompoundKind.Manner"/> preserve original case;
    /// single tokens go through <see cref="Vocab.Vocab.Display"/>.
    /// </summary>
    public static string ResolveTokenDisplay(TokenId t, Vocab.Vocab vocab, CompoundStore compounds)
    {
        uint sid = t.SurfaceId;
        CompoundEntry? compound = compounds.Get(sid);
        // An entry with an empty Display falls through to the ordinary vocab display rather than
        // giving an empty string.
        if (compound is not null && !string.IsNullOrEmpty(compound.Display))
        {
            return compound.Display;
        }
        return vocab.Display(sid);
    }

    /// <summary>
    /// Token-level proper-noun test for the noun-compound fuse in
    /// <see cref="ParseDispatcher.FuseNounCompounds"/>. Accepts proper
    /// nouns and adjectives whose display form is capitalised.
    /// </summary>
    public static bool TokenIsNameModifier(TokenId tok, Vocab.Vocab vocab)
    {
        uint sid = tok.SurfaceId;
        OpClass op = vocab.Class(sid);
        if (op == OpClass.ProperNoun)
        {
            return true;
        }
        if (op == OpClass.Adjective)
        {
            // Capitalised adjective: vocab twins "polite"/"Polite" —
            // a title-like adjective in front of a name at sentence
            // start. Restricted to adjectives because nouns / verbs
            // / operators with an upper-cased display variant in the
            // corpus are vanishingly rare.
            string display = vocab.Display(sid);
            // Only the first character of the display form is checked; an empty display counts as
            // not capitalised.
            return !string.IsNullOrEmpty(display) && char.IsUpper(display[0]);
        }
        return false;
    }
}
