/*
 * Scores and filters comparison claims by the quality of their object phrases. RecordObjQuality
 * returns -1 to reject a record, or a score otherwise. The Shared, Paired and Unique wrappers
 * combine that score for claims resting on one or two records. BuildVerbHeadSupport indexes Has
 * and AtLoc records by verb and object head, and UniqueIsCorroborated checks a unique claim
 * against that index. UniqueIsComplete relies on AppendOfModifierIfNeeded to decide whether an
 * object phrase is whole without its leading "of" modifier.
 */
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Compare;

public static class ClaimQuality
{
    public static int RecordObjQuality(Record r, Vocab.Vocab vocab, ILanguage lang,
                                       HashSet<string>? genericHasHeads = null)
    {
        if (r.Obj is null) return -1;
        string obj = r.Obj.Surface.Trim();
        if (obj.Length == 0) return -1;
        if (obj.Contains('\'')) return -1;

        string headKey = ComparatorHelpers.ObjHeadKey(r);
        if (headKey.Length < 4) return -1;

        if (vocab.TryGetId(headKey, out uint hId) && vocab.Class(hId) is OpClass.Det
                                                              or OpClass.Conj or OpClass.Aux) return -1;

        // Only the first space-separated word is checked, so an object opening with a preposition,
        // conjunction, pronoun or auxiliary fails even when its head is a noun.
        string firstTok = FirstToken(obj).ToLowerInvariant();
        if (vocab.TryGetId(firstTok, out uint fId) &&
            vocab.Class(fId) is OpClass.Prep or OpClass.Conj or OpClass.Pron or OpClass.Aux) return -1;

        if (r.Relation == TripleRelation.Has)
        {
            int objTokenCount = TokenCount(obj);
            bool modStartsOf = ModifierStartsWithOf(r.ModifiersJoined);
            bool modContainsOf = obj.ToLowerInvariant().Contains(" of ");
            // A Has object counts as unmodified only when no modifier part begins with "of", the
            // object has no inner " of ", and the modifier string is blank.
            bool noMods = !modStartsOf && !modContainsOf && r.ModifiersJoined.Trim().Length == 0;

            if (objTokenCount == 1 &&
                vocab.TryGetId(headKey, out uint unaryHId) &&
                vocab.Class(unaryHId) == OpClass.CommonNoun &&
                noMods) return -1;

            if (objTokenCount == 2 &&
                vocab.TryGetId(headKey, out uint biHId) &&
                vocab.Class(biHId) == OpClass.CommonNoun &&
                noMods)
            {
                // A two-word object is rejected only when its first word matches one of the
                // language's determiner surfaces, so "a harbour" fails while "deep harbour"
                // continues.
                string firstTokLower = firstTok;
                foreach (string det in lang.DeterminerSurfaces)
                    if (string.Equals(det, firstTokLower, StringComparison.OrdinalIgnoreCase)) return -1;
            }

            // The generic-head set rejects short objects even when other modifier text exists, as
            // long as no "of" appears; a null set skips this test.
            if (objTokenCount <= 2 && !modStartsOf && !modContainsOf &&
                genericHasHeads is not null && genericHasHeads.Contains(headKey))
                return -1;
        }

        bool isVerb = vocab.TryGetId(headKey, out uint headId) &&
                      vocab.Class(headId) is OpClass.Verb or OpClass.Aux;
        if (isVerb || lang.IsPresentParticiple(headKey)) return -1;
        if (r.Relation is not (TripleRelation.IsA or TripleRelation.Attr) &&
            vocab.TryGetId(headKey, out uint headId2) &&
            vocab.Class(headId2) == OpClass.Adjective)
            return -1;

        // IsA scores ignore length and modifiers. A proper-noun head gives -50, which
        // PairedQuality then treats as a rejection.
        if (r.Relation == TripleRelation.IsA)
        {
            if (vocab.TryGetId(headKey, out uint hId3) && vocab.Class(hId3) == OpClass.CommonNoun) return 100;
            if (vocab.TryGetId(headKey, out uint hId4) && vocab.Class(hId4) == OpClass.Adjective) return 50;
            if (vocab.TryGetId(headKey, out uint hId5) && vocab.Class(hId5) == OpClass.ProperNoun) return -50;
            return 10;
        }

        int classBonus = 10;
        if (vocab.TryGetId(headKey, out uint hId6))
        {
            classBonus = vocab.Class(hId6) switch
            {
                OpClass.CommonNoun => 50,
                OpClass.ProperNoun => 30,
                _                  => 10,
            };
        }

        // A 13-character object with a common-noun head and nonempty modifiers scores 50 + 13 + 5
        // = 68; length adds at most 20, so the highest non-IsA score is 75.
        int lenBonus = Math.Min(20, obj.Length);
        int modBonus = r.ModifiersJoined.Length == 0 ? 0 : 5;
        return classBonus + lenBonus + modBonus;
    }

    public static int SharedQuality(SharedClaim c, Vocab.Vocab vocab, ILanguage lang,
                                    HashSet<string> genericHasHeads)
    {
        int aQ = RecordObjQuality(c.RecordA, vocab, lang, genericHasHeads);
        int bQ = RecordObjQuality(c.RecordB, vocab, lang, genericHasHeads);
        // Negative scores are averaged rather than rejected: -1 and 100 give 99 / 2 = 49 in
        // integer division.
        return (aQ + bQ) / 2;
    }

    public static int PairedQuality(PairedDiffClaim c, Vocab.Vocab vocab, ILanguage lang,
                                    HashSet<string> genericHasHeads)
    {
        int aQ = RecordObjQuality(c.RecordA, vocab, lang, genericHasHeads);
        int bQ = RecordObjQuality(c.RecordB, vocab, lang, genericHasHeads);
        if (aQ < 0 || bQ < 0) return -1;
        return (aQ + bQ) / 2;
    }

    public static int UniqueQuality(UniqueClaim c, Vocab.Vocab vocab, ILanguage lang,
                                    HashSet<string> genericHasHeads)
        => RecordObjQuality(c.Record, vocab, lang, genericHasHeads);

    public static Dictionary<(string VerbLower, string HeadLower), HashSet<(uint ArticleId, uint SentenceIdx)>>
        BuildVerbHeadSupport(IReadOnlyList<Record> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        // Each (verb, head) key gathers distinct article and sentence pairs, so repeats within one
        // sentence count once.
        var headQ = new Dictionary<(string, string), HashSet<(uint, uint)>>();
        foreach (Record r in records)
        {
            if (r.Relation is not (TripleRelation.Has or TripleRelation.AtLoc)) continue;
            string head = ComparatorHelpers.ObjHeadKey(r);
            if (head.Length == 0) continue;
            // Only the verb is lowercased; UniqueIsCorroborated builds its key the same way, so
            // the two lookups match.
            var key = (r.Verb.ToLowerInvariant(), head);
            if (!headQ.TryGetValue(key, out var set))
            {
                set = new HashSet<(uint, uint)>();
                headQ[key] = set;
            }
            set.Add((r.ArticleId, r.SentenceIdx));
        }
        return headQ;
    }

    public static bool UniqueIsCorroborated(UniqueClaim c,
        IReadOnlyDictionary<(string VerbLower, string HeadLower), HashSet<(uint, uint)>> support)
    {
        if (c.Relation is not (TripleRelation.Has or TripleRelation.AtLoc)) return true;
        string head = ComparatorHelpers.ObjHeadKey(c.Record);
        if (head.Length == 0) return true;
        var key = (c.Verb.ToLowerInvariant(), head);
        return support.TryGetValue(key, out var set) && set.Count >= 1;
    }

    public static bool UniqueIsComplete(UniqueClaim c, Vocab.Vocab vocab, HashSet<string> modifierPns)
    {
        if (c.ObjectSurface is null) return false;
        string obj = c.ObjectSurface.Trim();
        if (obj.Length == 0) return false;
        int tokenCount = TokenCount(obj);
        bool modStartsOf = ModifierStartsWithOf(c.Record.ModifiersJoined);
        // modStartsOf scans every modifier part but the append uses only the first, so an "of"
        // phrase later in the list marks the object incomplete.
        string objOf = AppendOfModifierIfNeeded(obj, c.Record.ModifiersJoined, vocab, modifierPns);
        bool didOfAppend = !string.Equals(objOf, obj, StringComparison.Ordinal);
        if (modStartsOf && !didOfAppend) return false;
        if (didOfAppend) return true;
        if (c.Relation is TripleRelation.IsA or TripleRelation.Did or TripleRelation.DidIntrans) return true;
        if (obj.ToLowerInvariant().Contains(" of ")) return true;
        // The trimmed object is nonempty here, so it always has at least one token; other
        // relations therefore fail only at three characters or fewer.
        if (tokenCount >= 3) return true;
        if (tokenCount >= 1 && obj.Length >= 4) return true;
        return false;
    }

    public static string AppendOfModifierIfNeeded(string obj, string modifiersJoined,
                                                  Vocab.Vocab vocab, HashSet<string> modifierPns)
    {
        if (modifiersJoined.Length == 0) return obj;
        if (obj.ToLowerInvariant().Contains(" of ")) return obj;
        string firstModifier = SplitFirst(modifiersJoined, '|').Trim();
        if (!firstModifier.StartsWith("of ", StringComparison.OrdinalIgnoreCase)) return obj;
        // For "of the port" there is no inner " of ", so rhs is the whole phrase; "of the city of
        // London" splits, and rhs becomes "of the city".
        string[] parts = firstModifier.Split(" of ", StringSplitOptions.None);
        string rhs = parts.Length >= 2 ? parts[0] : firstModifier;
        string rhsLast = LastToken(rhs).ToLowerInvariant();
        // With obj "harbour" and modifiers "of the port|near", "port" must be a common or proper
        // noun absent from modifierPns to yield "harbour of the port".
        if (!vocab.TryGetId(rhsLast, out uint rhsId)) return obj;
        var rhsClass = vocab.Class(rhsId);
        if (rhsClass is not (OpClass.CommonNoun or OpClass.ProperNoun)) return obj;
        if (modifierPns.Contains(rhsLast)) return obj;
        return obj + " " + rhs;
    }

    private static string FirstToken(string s)
    {
        int sp = s.IndexOf(' ');
        return sp < 0 ? s : s.Substring(0, sp);
    }

    private static string LastToken(string s)
    {
        int sp = s.LastIndexOf(' ');
        return sp < 0 ? s : s.Substring(sp + 1);
    }

    /// <summary>
    /// Counts runs of non-whitespace, so repeated spaces make no empty tokens: "a  b " gives 2.
    /// </summary>
    private static int TokenCount(string s)
    {
        int count = 0; bool inTok = false;
        foreach (char c in s)
        {
            if (char.IsWhiteSpace(c)) { if (inTok) { count++; inTok = false; } }
            else inTok = true;
        }
        if (inTok) count++;
        return count;
    }

    private static bool ModifierStartsWithOf(string mods)
    {
        foreach (string part in mods.Split('|', StringSplitOptions.None))
        {
            string trimmed = part.TrimStart();
            if (trimmed.StartsWith("of ", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, "of", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static string SplitFirst(string s, char sep)
    {
        int i = s.IndexOf(sep);
        return i < 0 ? s : s.Substring(0, i);
    }

    /// <summary>
    /// Lower numbers rank first, and any unlisted relation gets 255, ranking after all listed ones.
    /// </summary>
    public static byte RelationPriority(TripleRelation r) => r switch
    {
        TripleRelation.IsA        => 0,
        TripleRelation.Did        => 1,
        TripleRelation.Has        => 2,
        TripleRelation.AtLoc      => 3,
        TripleRelation.Attr       => 4,
        TripleRelation.DidIntrans => 5,
        _                         => 255,
    };
}
