namespace Brabevex.Engine.Grammar.DependencyParser
{
    /// <summary>
    /// Deterministic structural repair for shapes the model gets wrong.
    /// </summary>
    internal static class ParseRepair
    {
        internal static void Apply(IReadOnlyList<string> tokens, string[] upos, int[] heads, string[] rels)
        {
            // I. A noun with exactly two acl verb children: the second, left hollow, becomes the object of the first.
            for (var i = 0; i < upos.Length; i++)
                if (upos[i] is "NOUN" or "PROPN") HollowSecondClause(upos, heads, rels, i);
            // II. A capitalized PROPN followed by a capitalized PRON: the pronoun is part of the name,
            // relabelled flat under it, and the name takes over the pair's attachment.
            for (var i = 0; i + 1 < upos.Length; i++)
                NameSpelledLikeAPronoun(tokens, upos, heads, rels, i);
            // III. A nominal conjunct reaching past a case-marked oblique to an earlier head joins that oblique
            // instead, when both agree on determination and no verb lies between them.
            for (var i = 0; i < upos.Length; i++)
                ConjunctReachingOutOfAPhrase(upos, heads, rels, i);
            // IV. An oblique that follows an adverbial clause of its own head joins that clause, unless
            // punctuation lies between them.
            for (var i = 0; i < upos.Length; i++)
                ObliqueReachingOutOfASubordinateClause(upos, heads, rels, i);
        }

        // The nearest adverbial clause of the oblique's head, between head and oblique, takes the oblique.
        private static void ObliqueReachingOutOfASubordinateClause(string[] upos, int[] heads, string[] rels, int at)
        {
            if (rels[at] != "obl" || upos[at] is not ("NOUN" or "PROPN")) return;
            // Heads are 1-based with 0 as root, so subtracting one gives the index and root
            // becomes -1.
            var head = heads[at] - 1;
            // Only applies to a head before the oblique; the clause is searched strictly between
            // the two.
            if (head < 0 || head >= at) return;
            var topClause = -1;
            for (var i = at - 1; i > head; i--)
                if (rels[i] == "advcl" && heads[i] - 1 == head) { topClause = i; break; }
            if (topClause < 0) return;
            for (var j = topClause + 1; j < at; j++)
                if (upos[j] == "PUNCT") return;
            // Stored back 1-based.
            heads[at] = topClause + 1;
        }

        // The nearest case-marked nominal oblique between the conjunct and its head takes the conjunct.
        private static void ConjunctReachingOutOfAPhrase(string[] upos, int[] heads, string[] rels, int at)
        {
            if (rels[at] != "conj" || upos[at] is not ("NOUN" or "PROPN")) return;
            var head = heads[at] - 1;
            if (head < 0 || head >= at) return;
            int parallel = -1;
            for (var i = at - 1; i > head; i--)
            {
                if (rels[i] == "obl" && upos[i] is ("NOUN" or "PROPN") && HasChild(heads, rels, i, "case")) { parallel = i; break; }
            }
            if (parallel < 0) return;
            // Both must have a determiner or both lack one, e.g. "the cat" with "the dog", not
            // "the cat" with "dogs".
            if (HasChild(heads, rels, at, "det") != HasChild(heads, rels, parallel, "det")) return;
            for (var i = parallel + 1; i < at; i++)
                if (upos[i] is "VERB" or "AUX") return;
            heads[at] = parallel + 1;
        }

        private static bool HasChild(int[] heads, string[] rels, int parent, string rel)
        {
            for (var i = 0; i < heads.Length; i++)
                if (heads[i] == parent + 1 && rels[i] == rel) return true;
            return false;
        }

        // A capitalized name followed by a capitalized word tagged PRON: the second word is part of the name.
        private static void NameSpelledLikeAPronoun(IReadOnlyList<string> tokens, string[] upos, int[] heads, string[] rels, int at)
        {
            var next = at + 1;
            // The caller stops one short of the end, so next is always in range.
            if (upos[at] != "PROPN" || upos[next] != "PRON") return;
            if (!Capitalized(tokens[at]) || !Capitalized(tokens[next])) return;
            var headPos = at + 1;            // tokens and heads both step by one per token
            var pronPos = next + 1;
            var nameIsHead = heads[at] == pronPos;
            var pronIsHead = heads[next] == headPos;
            if (!nameIsHead && !pronIsHead && rels[at] != "vocative") return;
            var newHead = pronIsHead ? heads[at] : heads[next];
            var newRel  = pronIsHead ? rels[at]  : rels[next];
            // Refuses a move that would make the name its own head or head the pronoun it absorbs.
            if (newHead == headPos || newHead == pronPos) return;
            for (var i = 0; i < heads.Length; i++)
                if (heads[i] == pronPos && i != at) heads[i] = headPos;
            upos[next] = "PROPN";
            heads[next] = headPos;
            rels[next]  = "flat";
            heads[at] = newHead;
            rels[at]  = newRel;
        }

        private static bool Capitalized(string token) => token.Length > 0 && char.IsUpper(token[0]);

        private static bool Core(string relation)
            => relation.StartsWith("nsubj", StringComparison.Ordinal) || relation.StartsWith("csubj", StringComparison.Ordinal)
               || relation is "obj" or "iobj" or "ccomp" or "xcomp";

        // Two acl verb children of one noun: the second becomes the object of the first, unless either
        // carries a cc/conj child, the second has a core argument of its own, or the first already has an object.
        private static void HollowSecondClause(string[] upos, int[] heads, string[] rels, int noun)
        {
            int first = -1, second = -1, n = 0;
            for (var i = 0; i < upos.Length; i++)
                if (heads[i] == noun + 1 && upos[i] == "VERB" && rels[i].StartsWith("acl", StringComparison.Ordinal))
                {
                    n++;
                    // A third acl child leaves the noun unchanged.
                    if (n == 1) first = i; else if (n == 2) second = i; else return;
                }
            if (n != 2 || second < first) return;                             // only the observed shape
            // a coordinated acl is a whole phrase, not a hollow relator.
            for (var i = 0; i < rels.Length; i++)
                if ((heads[i] == first + 1 || heads[i] == second + 1) && rels[i] is "cc" or "conj") return;
            for (var i = 0; i < rels.Length; i++)
            {
                if (heads[i] == second + 1 && Core(rels[i])) return;
                if (heads[i] == first + 1 && rels[i].StartsWith("obj", StringComparison.Ordinal)) return;
            }
            // The second verb is retagged NOUN so later stages treat it as a nominal object.
            heads[second] = first + 1; rels[second] = "obj"; upos[second] = "NOUN";
        }
    }
}
