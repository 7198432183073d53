using Brabevex.Engine.Compare;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Compose.Paragraph;

/// <summary>
/// Per-record predicates of the paragraph composer. Every context-taking
/// predicate receives the full <see cref="Context"/>; there are no
/// convenience overloads.
/// </summary>
public static class RecordPredicates {
    /// <summary>
    /// The content predicate: rejects pronoun subjects/modifiers/objects,
    /// deictic modifiers past the first position, objects ending in a name
    /// particle, subject tokens repeated in the object or modifiers, short
    /// under-attested fragments; then relation-specific shape guards
    /// (IsA/Attr/AtLoc = capitalised single Adjective unless modified,
    /// Has = not determiner + CommonNoun, Did = a non-pronoun figure,
    /// DidIntrans = modified).
    /// </summary>
    public static bool IsInformative(Substrate.GrammarTriples.Record r, Context ctx)
    {
        // A subject token of demonstrative or indefinite pronoun class rejects the record;
        // personal pronouns are checked separately for modifiers.
        bool IsPronClass(string ir)
            => ctx.Vocab.TryGetId(ir, out uint ix)
               && ctx.Vocab.Class(ix) is OpClass.Pron or OpClass.Pron;
        bool IsPersonalPron(string op)
            => ctx.Vocab.TryGetId(op, out uint ox)
               && ctx.Vocab.Class(ox) is OpClass.Pron;
        // Demonstratives are compared case-sensitively, so callers pass lowered tokens.
        bool IsDemonstrative(string pt) => ctx.Language.Demonstratives.Any(d =>
            string.Equals(d, pt, StringComparison.Ordinal));

        // Junk fragment = a short token (<=3) without a digit that is either
        // not a word in the vocabulary or an Unknown-class word with fewer
        // than 200 unigram occurrences.
        bool HasShortJunk(string sa)
            => sa.Split(new char[] { ' ', '|' }, StringSplitOptions.RemoveEmptyEntries)
                 .Select(w => w.ToLowerInvariant())
                 .Any(w => w.Length <= 3 && !HasDigit(w) && !(
                     ctx.Vocab.TryGetId(w, out uint jx)
                     && (ctx.Vocab.Class(jx) != OpClass.Unknown
                         || ctx.NgramOracle.Unigram(TokenId.From(jx)) >= 200)));
        // The local functions above capture ctx, so these checks still run before any of them is
        // called.
        ArgumentNullException.ThrowIfNull(r);
        ArgumentNullException.ThrowIfNull(ctx);

        // Reject subjects carrying a PRONOUN *class* word (any position).
        string subjLower = r.Subj.Surface.ToLowerInvariant();
        foreach (string st in subjLower.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (IsPronClass(st)) return false;

        // Reject modifier sets with a personal pronoun or a deictic past the
        // first position (an anaphor where no antecedent obtains in this claim).
        string modsLower = r.ModifiersJoined.ToLowerInvariant();
        // Modifier segments are '|'-separated; the position counter restarts per segment, so a
        // deictic may lead each segment but not follow a word in it.
        foreach (string mSeg in modsLower.Split('|'))
        {
            int mp = 0;
            foreach (string mt in mSeg.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (IsPersonalPron(mt)) return false;
                if (mp > 0 && IsDemonstrative(mt)) return false;
                mp++;
            }
        }

        // Reject records whose object's FINAL token is a name particle.
        string objLower = r.Obj?.Surface.ToLowerInvariant() ?? string.Empty;
        // An empty or absent object yields no tokens, so the name-particle check is skipped rather
        // than indexing an empty array.
        string[] objToks = objLower.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (objToks.Length > 0 && ctx.Language.IsNameParticle(objToks[^1])) return false;

        // Reject duplicate-token rephrasings: a substantive subject token
        // that recurs in the object or the modifiers.
        var modToks = modsLower.Split(new[] { ' ', '|' }, StringSplitOptions.RemoveEmptyEntries);
        // Example: subject "river thames" with object "thames estuary" is rejected, while "of"
        // recurring is ignored by the length floor.
        foreach (string st in subjLower.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // >= 4 letters: short frequent words ("is"/"of"/"in"/"on")
            // legitimately recur — only a substantive token overlap is a
            // degenerate rephrasing.
            if (st.Length < 4) continue;
            bool inObj = false;
            foreach (string ot in objToks) if (ot == st) { inObj = true; break; }
            bool inMods = false;
            if (!inObj)
                foreach (string mtt in modToks) if (mtt == st) { inMods = true; break; }
            if (inObj || inMods) return false;
        }

        // Reject short, under-attested fragments.
        if (HasShortJunk(objLower)) return false;
        if (HasShortJunk(modsLower)) return false;
        // Split from the original surface, not the lowered one, because the IsA/Attr/AtLoc branch
        // inspects the first character's case.
        string[] objWords = (r.Obj?.Surface ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        bool hasMods = r.ModifiersJoined.Length > 0;

        // Reject facts whose head noun is a pronoun or demonstrative.
        if (objWords.Length > 0)
        {
            // Only the first object word is checked for a head pronoun; the final-word check below
            // uses a separate class set.
            string headW0 = objWords[0].ToLowerInvariant();
            if (IsDemonstrative(headW0)) return false;
            if (ctx.Vocab.TryGetId(headW0, out uint hw0x)
                && ctx.Vocab.Class(hw0x) is OpClass.Pron or OpClass.Pron
                    or OpClass.Poss or OpClass.Pron)
                return false;

            // Reject any object whose final token is a determiner or a
            // pronoun-like closed-class word.
            string lastW = objWords[^1].ToLowerInvariant();
            if (ctx.Vocab.TryGetId(lastW, out uint lwx)
                && ctx.Vocab.Class(lwx) is OpClass.Det or OpClass.Pron
                    or OpClass.Pron)
                return false;
        }

        switch (r.Relation)
        {
            case TripleRelation.IsA:
            case TripleRelation.Attr:
            case TripleRelation.AtLoc:
                // A bare "X is Y" / "X has property Y" / "X has site Y" with
                // a short object is too generic unless the object is a single
                // capitalised adjective.
                {
                    // Three or more object words, or any modifier, is specific enough; exactly two
                    // unmodified words falls through to rejection by the next line.
                    if (objWords.Length > 2 || hasMods) return true;
                    if (objWords.Length != 1) return false;
                    string o0c = objWords[0];
                    // ASCII uppercase only, so an object starting with a non-ASCII capital is
                    // rejected.
                    if (o0c.Length == 0 || !char.IsAsciiLetterUpper(o0c[0])) return false;
                    string o0c_lower = o0c.ToLowerInvariant();
                    if (!ctx.Vocab.TryGetId(o0c_lower, out uint no0))
                        return false;
                    return ctx.Vocab.Class(no0) == OpClass.Adjective;
                }
            case TripleRelation.Has:
                // Example: Has with object "a car" and no modifiers is rejected; "red car" passes
                // on length.
                if (objWords.Length == 2 && !hasMods)
                {
                    string firstTok = objWords[0].ToLowerInvariant();
                    string secondTok = objWords[1].ToLowerInvariant();
                    bool secondIsNoun = ctx.Vocab.TryGetId(secondTok, out uint no2x)
                        && ctx.Vocab.Class(no2x) is OpClass.CommonNoun;
                    bool firstIsDeterminer = ctx.Language.DeterminerSurfaces
                        .Any(d => string.Equals(d, firstTok, StringComparison.OrdinalIgnoreCase));
                    if (firstIsDeterminer && secondIsNoun) return false;
                }
                // A single-word unmodified Has object is always rejected.
                return objWords.Length >= 2 || hasMods;
            case TripleRelation.Did:
                {
                    if (objWords.Length == 0) return false;
                    string lastObj = objWords[^1];
                    // A one-character final object token never forms a valid Did object.
                    if (lastObj.Length <= 1) return false;
                    string lastLower = lastObj.ToLowerInvariant();

                    // Null class means the word is not in the vocabulary, which the proper-noun
                    // test below treats as not a proper noun.
                    OpClass? lastClass = ctx.Vocab.TryGetId(lastLower, out uint lastVxu)
                        ? ctx.Vocab.Class(lastVxu) : null;
                    // A dangling pronoun object is malformed.
                    if (lastClass == OpClass.Pron)
                        return false;

                    // A single-word object without modifiers must be a proper noun.
                    if (objWords.Length < 2 && !hasMods && lastClass != OpClass.ProperNoun)
                        return false;
                    return true;
                }

            case TripleRelation.DidIntrans:
                // An intransitive action carries information only through its modifiers.
                return hasMods;

            default:
                // Relations without a shape guard pass once the general checks above have passed.
                return true;
        }
    }

    /// <summary>
    /// Resolves the keys an entity record answers to: the entity key
    /// (<c>e&lt;id&gt;</c>) of the subject surface when it resolves through
    /// the compound store or the vocabulary, the lowered subject itself,
    /// proper-noun suffix tokens with their entity keys, and — for a
    /// single-word subject — the name-extension compound found by affix
    /// with its entity key.
    /// </summary>
    public static List<string> ResolveSubjectKeys(string subj, Context ctx)
    {
        ArgumentNullException.ThrowIfNull(subj);
        ArgumentNullException.ThrowIfNull(ctx);

        // All keys are lowered so lookups match regardless of input casing.
        string lower = subj.ToLowerInvariant();

        // The key stem resolves the subject's compound id to its entity, so
        // records naming the same entity through different surfaces key
        // identically.
        string? keyStem = null;
        // The compound store is tried first; the vocabulary is consulted only when no compound
        // entity was found.
        if (ctx.Compounds.TryLookup(lower) is { } compoundIdVal)
        {
            TokenId cId = TokenId.From(compoundIdVal);
            if (ctx.Entities.Resolve(cId) is { } entity)
                keyStem = $"e{entity.Value}";
        }

        // Otherwise name the entity the surface resolves to through the
        // vocabulary; an unresolvable surface keeps the subject-string floor.
        if (keyStem is null && ctx.Vocab.TryGetId(lower, out uint wordIdVal))
        {
            if (ctx.Entities.Resolve(TokenId.From(wordIdVal)) is { } entity)
                keyStem = $"e{entity.Value}";
        }
        keyStem ??= lower;

        var keys = new List<string>();
        // The entity key, when present, comes first in the list, ahead of the lowered subject.
        if (keyStem.Length > 0 && keyStem != lower) keys.Add(keyStem);
        if (!keys.Contains(lower)) keys.Add(lower);

        foreach (string tok in subj.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string tokLower = tok.ToLowerInvariant();
            // A single-token subject adds nothing here since its token equals the whole lowered
            // subject.
            if (tokLower == lower) continue;
            if (!lower.EndsWith(tokLower, StringComparison.Ordinal)) continue;

            string prefix = lower[..^tokLower.Length];
            // The suffix must start at a word boundary; a token that only ends inside another word
            // (e.g. "ham" in "graham") is skipped.
            if (prefix.Length > 0 && !prefix.EndsWith(' ')) continue;

            if (ctx.Vocab.TryGetId(tokLower, out uint tokId) &&
                ctx.Vocab.Class(tokId) == OpClass.ProperNoun)
            {
                if (!keys.Contains(tokLower)) keys.Add(tokLower);

                EntityId? tokEntity = null;
                // As for the subject, the compound id wins over the vocabulary id when resolving
                // the token's entity.
                if (ctx.Compounds.TryLookup(tokLower) is { } tokSurface)
                    tokEntity = ctx.Entities.Resolve(TokenId.From(tokSurface));
                tokEntity ??= ctx.Entities.Resolve(TokenId.From(tokId));
                if (tokEntity is { } entity)
                {
                    string stem = $"e{entity.Value}";
                    if (!keys.Contains(stem)) keys.Add(stem);
                }
            }
        }

        // A single-word subject also answers to the compound that extends
        // it as a name (found by affix), and to that compound's entity.
        if (!lower.Contains(' ')
            && ReasonerKeys.ResolveCompoundByAffix(lower, ctx.Compounds, ctx.Articles, ctx.NgramOracle) is { } affixId)
        {
            // Get may return null for the affix id; that case adds no extra keys.
            string? compoundDisplay = ctx.Compounds.Get(affixId.SurfaceId)?.Display.ToLowerInvariant();
            if (compoundDisplay is not null && IsNameExtensionCompound(lower, compoundDisplay, ctx))
            {
                if (!keys.Contains(compoundDisplay)) keys.Add(compoundDisplay);
                if (ctx.Entities.Resolve(affixId) is { } affixEntity)
                {
                    string stem = $"e{affixEntity.Value}";
                    if (!keys.Contains(stem)) keys.Add(stem);
                }
            }
        }

        // Keys are unique and in insertion order: entity key, subject, suffix tokens with their
        // entities, then the affix compound.
        return keys;
    }

    /// <summary>
    /// True iff every known token of the compound surface that is NOT the
    /// suffix itself is a proper noun or a capitalised adjective — the name
    /// modifiers of a naming compound.
    /// </summary>
    public static bool IsNameExtensionCompound(
        string suffix, string compoundSurface, Context ctx)
    {
        ArgumentNullException.ThrowIfNull(suffix);
        ArgumentNullException.ThrowIfNull(compoundSurface);
        ArgumentNullException.ThrowIfNull(ctx);
        foreach (string mod in compoundSurface.ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // The suffix itself is not a modifier of the name, so it is excluded from the class
            // test.
            if (mod == suffix) continue;
            // Tokens unknown to the vocabulary do not disqualify the compound.
            if (!ctx.Vocab.TryGetId(mod, out uint modId)) continue;
            OpClass mc = ctx.Vocab.Class(modId);
            if (mc == OpClass.ProperNoun) continue;
            // A capitalised adjective names a brand or class.
            if (mc == OpClass.Adjective)
            {
                // Capitalisation is read from the vocabulary display form because the compound
                // surface has already been lowered.
                string display = ctx.Vocab.Display(modId);
                if (display.Length > 0 && char.IsAsciiLetterUpper(display[0])) continue;
            }
            return false;
        }
        return true;
    }

    /// <summary>True when the string contains an ASCII digit.</summary>
    private static bool HasDigit(string s)
    {
        // ASCII digits ONLY — `char.IsDigit` is true for non-ASCII digit glyphs.
        foreach (char c in s)
            if (char.IsAsciiDigit(c)) return true;
        return false;
    }

    /// <summary>
    /// Record-local predicate context: a pure data carrier of the engine's
    /// substrate services, threaded intact to every predicate.
    /// </summary>
    public sealed record Context(
        Vocab.Vocab Vocab,
        CompoundStore Compounds,
        EntityStore Entities,
        ArticleStore Articles,
        NgramOracle NgramOracle,
        ILanguage Language,
        INgramOracle? JudgeOracle = null)
    {
        /// <summary>
        /// The oracle judgments consult: <see cref="JudgeOracle"/> when set,
        /// otherwise <see cref="NgramOracle"/>.
        /// </summary>
        internal INgramOracle Judge => JudgeOracle ?? NgramOracle;
    }
}
