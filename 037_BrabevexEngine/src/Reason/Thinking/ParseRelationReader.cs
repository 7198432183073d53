using Brabevex.Engine.Grammar.DependencyParser;
using Brabevex.Engine.Language;

namespace Brabevex.Engine.Reason.Thinking;

/// <summary>
/// Syntactic reading of quantity-comparison relations from each sentence's dependency tree. Locates each
/// clause's subject party, its "than" reference, the more/less direction and the quantities involved, and
/// registers the resulting <see cref="SituationRelation"/> readings on the situation model.
/// </summary>
internal static class ParseRelationReader
{
    /// <summary>Extracts clause-attached comparison relations from the dependency tree of the input.</summary>
    public static void Extract(ILanguage language,
        IReadOnlyList<string> tokens,
        IReadOnlyList<int> sentenceIds,
        IReadOnlyList<bool> clauseBreaks,
        IReadOnlyList<int> quantityTokenPos,
        SituationModel model)
    {
        // At least two quantities are needed for a comparison. Mismatched list lengths would make
        // the index lookups below unsound, so the method returns without touching the model.
        if (model.Quantities.Count < 2) return;
        if (quantityTokenPos.Count != model.Quantities.Count) return;
        if (sentenceIds.Count != tokens.Count) return;
        if (clauseBreaks.Count != tokens.Count) return;

        // Sentence ids are taken as zero-based. The count is one past the largest id, so ids with
        // no tokens are simply skipped.
        int sentenceCount = 0;
        foreach (int s in sentenceIds)
            if (s + 1 > sentenceCount) sentenceCount = s + 1;
        Dictionary<int, List<(int Q, int Token)>> quantitiesBySentence = [];
        for (int q = 0; q < model.Quantities.Count; q++)
        {
            int pos = quantityTokenPos[q];
            // A quantity whose position falls outside the token list is left out of every
            // sentence.
            if (pos < 0 || pos >= sentenceIds.Count) continue;
            int sid = sentenceIds[pos];
            if (!quantitiesBySentence.TryGetValue(sid, out List<(int, int)>? bucket))
                quantitiesBySentence[sid] = bucket = [];
            bucket.Add((q, pos));
        }

        // The reading groups found so far and their flags, kept in step.
        List<List<SituationRelation>> groups = [];
        List<(bool MaterialAnchor, bool PendingRef, bool TemporalParty)> metas = [];
        // Groups and metas must be removed together, because every filter below indexes both lists
        // with the same g.
        void RemoveGroup(int g)
        {
            groups.RemoveAt(g);
            metas.RemoveAt(g);
        }
        List<int> sentenceIndices = Enumerable.Range(0, sentenceCount).ToList();
        foreach (int idx in sentenceIndices)
        {
            if (!quantitiesBySentence.TryGetValue(idx, out List<(int Q, int Token)>? localQs) || localQs.Count == 0) continue;

            List<string> sentenceTokens = [];
            List<int> sentenceToToken = [];
            for (int j = 0; j < tokens.Count; j++)
            {
                if (sentenceIds[j] != idx) continue;
                if (sentenceTokens.Count > 0 && clauseBreaks[j])
                {
                    // The inserted comma maps to -1, so tree indices and original token positions
                    // stay aligned through sentenceToToken. Example: tokens 7,8,9 with a break at
                    // 9 become tree tokens 1,2,3,4, with tree token 3 mapping to -1.
                    sentenceTokens.Add(",");
                    sentenceToToken.Add(-1);
                }
                sentenceTokens.Add(tokens[j]);
                sentenceToToken.Add(j);
            }
            if (sentenceTokens.Count == 0) continue;

            DependencyTree tree = new(DependencyPipeline.Parse(sentenceTokens));
            bool[] isClauseHead = FindClauseHeads(tree);

            // Map each assertion quantity to its clause head, and remap its sentence-local token position to the
            // tree's 1-based index in this sentence.
            int[] clauseOf = AssignClauses(tree, isClauseHead);
            List<(int Q, int LocalTok)> reParsedQs = [];
            bool ambiguous = false;
            foreach ((int q, int tokPos) in localQs)
            {
                // IndexOf yields -1 for a token outside this sentence, so the +1 makes it zero. A
                // quantity that cannot be placed in the re-parsed tree leaves the whole sentence
                // unread rather than reading it partially.
                int localIdx = sentenceToToken.IndexOf(tokPos) + 1;
                if (localIdx <= 0) { ambiguous = true; break; }
                reParsedQs.Add((q, localIdx));
            }
            if (ambiguous) continue;

            // A quantity whose head noun takes a boundary noun under an ordering preposition ("29 out of 32") is a
            // position, never a value to compare.
            MarkPositionalOffsets(language, tree, model, reParsedQs);
            // This must run before ClassifyClause, which reads the rehead units and the reduction
            // flags through MeasureOf and the model.
            ReheadUnitHeads(tree, model, reParsedQs);
            for (int clauseHead = 1; clauseHead <= tree.Count; clauseHead++)
            {
                if (!isClauseHead[clauseHead]) continue;
                ClauseReading reading = ClassifyClause(language, tree, tokens, quantityTokenPos, model, clauseHead, clauseOf, reParsedQs);
                if (reading.Alts is { Count: > 0 })
                {
                    groups.Add(reading.Alts);
                    metas.Add((reading.MaterialAnchor, reading.PendingRef, reading.TemporalParty));
                }
            }

            // A non-party subject or object noun may head an appositive or coordinated chain of parties; each
            // member's reading becomes its own group.
            for (int clauseHead = 1; clauseHead <= tree.Count; clauseHead++)
            {
                if (!isClauseHead[clauseHead]) continue;
                foreach ((int nounTok, string rel) in tree.Children(clauseHead))
                {
                    string baseRel = BaseRel(rel);
                    if (baseRel != "nsubj" && baseRel != "obj") continue;
                    if (tree.Upos(nounTok) != "NOUN") continue;
                    if (IsPartyToken(language, tree, nounTok)) continue;
                    List<List<SituationRelation>>? chain = ReadAppositiveChain(language, tree, model, clauseHead, nounTok, reParsedQs);
                    if (chain is null) continue;
                    foreach (List<SituationRelation> reading in chain)
                    {
                        groups.Add(reading);
                        // Chain readings carry no flags, so the temporal, pending and
                        // material-anchor filters never remove them.
                        metas.Add((false, false, false));
                    }
                }
            }
        }

        // When some readings take a month or weekday as their party and others do not, the temporal ones go.
        if (metas.Any(m => m.TemporalParty) && metas.Any(m => !m.TemporalParty))
            for (int g = groups.Count - 1; g >= 0; g--)
                if (metas[g].TemporalParty) RemoveGroup(g);

        // A single reading still waiting for its reference takes it from the one other party when exactly two
        // parties are named and one other group's first reading of kind Leaf anchors that party; otherwise
        // it is dropped with the other pending readings.
        List<int> pendingRefIdx = [];
        for (int i = 0; i < groups.Count; i++)
            if (metas[i].PendingRef) pendingRefIdx.Add(i);
        if (pendingRefIdx.Count == 1)
        {
            int idx = pendingRefIdx[0];
            HashSet<string> parties = new(StringComparer.OrdinalIgnoreCase);
            string? anchorParty = null;
            int anchors = 0;
            for (int g = 0; g < groups.Count; g++)
            {
                parties.Add(groups[g][0].Subject);
                foreach (SituationRelation r in groups[g])
                    if (r.RefParty is { } rp) parties.Add(rp);
                if (g != idx && groups[g][0].Kind == RelationKind.Leaf)
                {
                    anchorParty = groups[g][0].Subject;
                    anchors++;
                }
            }
            // Example: "A has 3 more than B" anchors A as Leaf, and a pending group with
            // subject B takes A as its reference. That needs exactly the two parties A and B and a
            // single anchoring group.
            if (parties.Count == 2 && anchors == 1 && anchorParty is not null
                && !string.Equals(anchorParty, groups[idx][0].Subject, StringComparison.OrdinalIgnoreCase))
            {
                groups[idx] = groups[idx].Select(r => r with { RefParty = anchorParty }).ToList();
                // Clearing the pending flag here keeps this group out of the removal loop that
                // follows.
                metas[idx] = (metas[idx].MaterialAnchor, false, metas[idx].TemporalParty);
            }
        }

        // This runs after the single-pending repair, so only groups still unresolved are dropped.
        for (int i = groups.Count - 1; i >= 0; i--)
            if (metas[i].PendingRef) RemoveGroup(i);

        if (metas.Any(m => m.MaterialAnchor))
        {
            // A material anchor survives only when another reading names its party.
            HashSet<string> others = new(StringComparer.OrdinalIgnoreCase);
            for (int g = 0; g < groups.Count; g++)
            {
                if (metas[g].MaterialAnchor) continue;
                others.Add(groups[g][0].Subject);
                foreach (SituationRelation r in groups[g])
                    if (r.RefParty is { } rp) others.Add(rp);
            }
            for (int g = groups.Count - 1; g >= 0; g--)
                if (metas[g].MaterialAnchor && !others.Contains(groups[g][0].Subject)) RemoveGroup(g);
        }

        // Aggregate quantities are registered as totals alongside the readings.
        List<int> countIdx = [];
        for (int i = 0; i < model.Quantities.Count; i++)
            if (model.Quantities[i].IsAggregate) countIdx.Add(i);

        // Registration goes ahead only when some group's first reading is Affine. Without one,
        // nothing found here reaches the model.
        bool multiCore = groups.Any(g => g[0].Kind == RelationKind.Affine);
        if (!multiCore) return;
        // A lone group is registered only when aggregate totals accompany it.
        if (groups.Count < 2 && countIdx.Count == 0) return;
        // A party read a second time with the same kind, or contradicted more than once, abandons registration.
        Dictionary<string, RelationKind> perPartyKind = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> contradictory = new(StringComparer.OrdinalIgnoreCase);
        foreach (List<SituationRelation> g in groups)
        {
            string party = g[0].Subject;
            RelationKind kind = g[0].Kind;
            if (!perPartyKind.TryAdd(party, kind))
            {
                // This returns on the first repeat with the same kind, or on the second repeat of
                // a party with differing kinds. Nothing is registered in that case, not even the
                // aggregate totals.
                if (perPartyKind[party] == kind || !contradictory.Add(party)) return;
            }
        }
        foreach (List<SituationRelation> g in groups)
            model.AddRelationReading(g);
        foreach (int qi in countIdx)
            model.AddAggregateTotal(qi);
    }

    // ── Clause analysis ────────────────────────────────────────────

    private static bool[] FindClauseHeads(DependencyTree tree)
    {
        bool[] isClauseHead = new bool[tree.Count + 1];
        for (int i = 1; i <= tree.Count; i++)
        {
            // Tree indices are 1-based, and a head of 0 marks the root. The root is always a
            // clause head; other subordinate or conjoined predicates count only when they carry
            // their own subject.
            if (tree.HeadOf(i) == 0) { isClauseHead[i] = true; continue; }
            string baseRel = BaseRel(tree.RelationOf(i));
            bool candidate = baseRel is "advcl" or "acl" or "ccomp" or "parataxis" or "csubj" or "conj";
            if (!candidate) continue;
            foreach ((int depTok, string childRel) in tree.Children(i))
            {
                string childBase = BaseRel(childRel);
                if (childBase != "nsubj" && childBase != "csubj") continue;
                isClauseHead[i] = true;
                break;
            }
        }
        return isClauseHead;
    }

    /// <summary>Propagates the nearest enclosing clause head down for each token.</summary>
    private static int[] AssignClauses(DependencyTree tree, bool[] isClauseHead)
    {
        int[] clauseOf = new int[tree.Count + 1];
        for (int i = 1; i <= tree.Count; i++)
        {
            int cursor = i;
            int steps = 0;
            // The step cap stops the walk on a malformed tree with a head cycle. A token that
            // reaches the root without meeting a clause head is assigned 0.
            while (cursor != 0 && !isClauseHead[cursor] && steps++ <= tree.Count)
                cursor = tree.HeadOf(cursor);
            clauseOf[i] = cursor;
        }
        return clauseOf;
    }

    // ── Positional detection ───────────────────────────────────────

    /// <summary>Flags a quantity whose head noun takes a boundary noun under an ordering preposition: a position, not a value.</summary>
    private static void MarkPositionalOffsets(ILanguage language, DependencyTree tree, SituationModel model,
        List<(int Q, int Token)> localQs)
    {
        foreach ((int q, int tok) in localQs)
        {
            if (model.Quantities[q].IsPositional) continue;
            int head = tree.HeadOf(tok);
            // "is" binds tighter than "&&", so this tests head > 0 together with the
            // part-of-speech pattern.
            if (head > 0 && tree.Upos(head) is "NOUN" or "PROPN")
                foreach ((int kid, string kRel) in tree.Children(head))
                    if (BaseRel(kRel) == "nmod" && language.IsPathBoundaryNoun(tree.Surface(kid)))
                    {
                        bool ord = false;
                        foreach ((int g, string gRel) in tree.Children(kid))
                            if (BaseRel(gRel) == "case" && language.IsOrderingPreposition(tree.Surface(g)))
                            { ord = true; break; }
                        if (ord) { model.MarkQuantityPositional(q); break; }
                    }
        }
    }

    /// <summary>Re-heads a quantity's unit onto its head noun when the unit word is only a modifier of that noun.</summary>
    private static void ReheadUnitHeads(DependencyTree tree, SituationModel model,
        List<(int Q, int Token)> localQs)
    {
        foreach ((int q, int tok) in localQs)
        {
            string? unitWord = model.Quantities[q].UnitOrRole;
            // Multi-word units are never rehead.
            if (unitWord is null || unitWord.Contains(' ', StringComparison.Ordinal)) continue;
            int head = tree.HeadOf(tok);
            if (head <= 0) continue;
            if (tree.Upos(head) is not ("NOUN" or "PROPN")) continue;
            string headWord = tree.Surface(head);
            // A unit that already matches the head noun needs no change.
            if (string.Equals(headWord, unitWord, StringComparison.OrdinalIgnoreCase)) continue;
            bool supports = false;
            foreach ((int kid, string kRel) in tree.Children(head))
                if (BaseRel(kRel) is "amod" or "compound" && string.Equals(tree.Surface(kid), unitWord, StringComparison.OrdinalIgnoreCase))
                { supports = true; break; }
            if (supports) model.ReheadQuantityUnit(q, headWord);
        }

        // A quantity on a conjunct whose governor also holds a reduction quantity is a reduction too.
        foreach ((int q, int tok) in localQs)
        {
            if (model.Quantities[q].IsReduction) continue;
            int head = tree.HeadOf(tok);
            // Only a single step is checked: the quantity's head must be a conjunct whose governor
            // directly holds a reduction quantity.
            if (head <= 0 || BaseRel(tree.RelationOf(head)) != "conj") continue;
            int upper = tree.HeadOf(head);
            if (upper <= 0) continue;
            foreach ((int q2, int tok2) in localQs)
                if (q2 != q && tree.HeadOf(tok2) == upper && model.Quantities[q2].IsReduction)
                { model.MarkQuantityReduction(q); break; }
        }
    }

    // ── Clause reading ─────────────────────────────────────────────

    /// <summary>One clause's relation alternatives, or null when the reading abstains.</summary>
    private readonly record struct ClauseReading(
        List<SituationRelation>? Alts,
        bool MaterialAnchor = false,
        bool PendingRef = false,
        bool TemporalParty = false);

    private static ClauseReading ClassifyClause(ILanguage language,
        DependencyTree tree,
        IReadOnlyList<string> tokens,
        IReadOnlyList<int> quantityTokenPos,
        SituationModel model,
        int clauseHead,
        int[] clauseOf,
        List<(int Q, int Token)> localQs)
    {
        // The clause's subject; a relative pronoun stands for the party its owner names.
        int? subjectTok = SubjectTokenOf(tree, clauseHead);
        string? subject = null;
        string? materialReference = null;
        bool temporalParty = false;
        // A relative pronoun subject takes its party from the noun that owns the relative clause.
        // Without a clear party complement on that owner, the clause abstains.
        if (subjectTok is { } subTok && language.IsRelativePronoun(tree.Surface(subTok)))
        {
            int owner = tree.HeadOf(clauseHead);
            // A relative clause needs an owner, and the root has none.
            if (owner == 0) return default;
            int? ownerTok = NmodParty(language, tree, owner);
            if (ownerTok is not { } t) return default;
            subject = PartySurface(tree, t);
        }
        else if (subjectTok is { } ownerTok2 && IsPartyToken(language, tree, ownerTok2))
            subject = PartySurface(tree, ownerTok2);
        else if (subjectTok is null && tree.HeadOf(clauseHead) == 0 && CompoundSubjectOf(language, tree, clauseHead) is { } compTok)
            subject = PartySurface(tree, compTok);
        else if (MaterialComparativeOf(language, tree, clauseHead, clauseOf) is { Anchor: var anchor, Reference: var refTok })
        {
            // A noun-complement comparative names both parties within the one clause.
            subject = PartySurface(tree, anchor);
            materialReference = PartySurface(tree, refTok);
        }
        // A month or weekday name in an oblique role stands as the party.
        else if (TemporalPeriodPartyOf(language, tree, clauseHead, clauseOf) is { } period)
        {
            subject = PartySurface(tree, period);
            temporalParty = true;
        }
        else if (subjectTok is { } monthTok && tree.Upos(monthTok) == "NOUN"
            && NameOfSubject(language, tree, monthTok) is { } nameTok)
            // A proper-noun modifier of a common-noun subject names the party.
            subject = PartySurface(tree, nameTok);
        else
            return MaterialAnchorOf(language, tree, model, clauseHead, clauseOf, localQs);

        // Collect the clause's quantities.
        int valueLocal = -1, measureLocal = -1;
        List<(int Q, int Tok)> roleCarriers = [];
        foreach ((int q, int tok) in localQs)
        {
            if (clauseOf[tok] != clauseHead) continue;
            SituationQuantity quantity = model.Quantities[q];
            if (quantity.IsPercent || quantity.IsAggregate) continue;
            if (quantity.IsShell)
            {
                // A shell share below one, followed by a noun-complement preposition or a scale-comparison
                // marker, is the measure alternative.
                double share = quantity.Value;
                // This uses the quantity's original token position, not its sentence-local index,
                // because the follower word is read from the full token list.
                int next = quantityTokenPos[q] + 1;
                // Only the first shell share strictly between 0 and 1 is taken. Shares of 0, of 1
                // or above, or with no following token are ignored.
                if (share is > 0 and < 1 && measureLocal < 0 && next < tokens.Count)
                {
                    string follower = tokens[next].TrimEnd('.', ',', ';', ':', '?', '!').ToLowerInvariant();
                    if (language.IsNounComplementPreposition(follower) || language.IsScaleComparisonMarker(follower))
                        measureLocal = q;
                }
                continue;
            }
            if (quantity.IsScaleFactor)
            {
                // Two scale factors in one clause are ambiguous, so the clause abstains.
                if (valueLocal >= 0) return default;
                valueLocal = q;
                continue;
            }
            string baseRel = BaseRel(tree.RelationOf(tok));
            // Quantities serving as nsubj or det are skipped. Those under nummod, obj, obl or root
            // become role carriers, and any other relation makes the whole clause abstain.
            if (baseRel != "nsubj" && baseRel != "det") { if (baseRel != "nummod" && baseRel != "obj" && baseRel != "obl" && baseRel != "root") return default; roleCarriers.Add((q, tok));
            continue; }
        }

        // The measure kind follows the first role carrier and defaults to Count when there is
        // none.
        MathMeasureKind commonMeasure = roleCarriers.Count > 0
            ? MeasureOf(model.Quantities[roleCarriers[0].Q])
            : MathMeasureKind.Count;
        string? refParty = materialReference ?? ReferencePartyOf(language, tree, clauseHead, clauseOf, subjectTok);
        // A reference must exist and must differ from the subject, ignoring case, before a ratio
        // can be read.
        bool RefOk() => refParty is not null && !string.Equals(refParty, subject, StringComparison.OrdinalIgnoreCase);

        List<SituationRelation> readings = [];
        if (valueLocal >= 0)
        {
            if (!RefOk()) return default;
            // A bare scale factor reads alone; a single role carrier adds its direction.
            if (roleCarriers.Count == 0)
                readings.Add(new(subject!, RelationKind.Affine, -1, refParty, valueLocal, -1, 0, commonMeasure));
            else if (roleCarriers.Count == 1 && DirectionOf(language, tree, clauseHead, roleCarriers[0].Tok) is var dirA && dirA != 0)
                readings.Add(new(subject!, RelationKind.Affine, -1, refParty, valueLocal, roleCarriers[0].Q, dirA, commonMeasure));
            else
                return default;
            return new(readings, TemporalParty: temporalParty);
        }

        if (roleCarriers.Count == 1 && DirectionOf(language, tree, clauseHead, roleCarriers[0].Tok) is var dir
            && dir != 0)
        {
            if (!RefOk())
            {
                // A reference that clashes with the subject is no comparison; a missing one is left pending.
                if (refParty is not null)
                    return default;
                // A direction without a reference is kept, flagged as pending, so that Extract can
                // resolve it from the single anchoring party.
                return new([new(subject!, RelationKind.Affine, -1, null, -1, roleCarriers[0].Q, dir, commonMeasure)], PendingRef: true, TemporalParty: temporalParty);
            }
            readings.Add(new(subject!, RelationKind.Affine, -1, refParty, -1, roleCarriers[0].Q, dir, commonMeasure));
            // The measure share adds a second alternative to the same group and does not replace
            // the plain directional reading.
            if (measureLocal >= 0)
                readings.Add(new(subject!, RelationKind.Affine, -1, refParty, measureLocal, roleCarriers[0].Q, dir, commonMeasure));
            return new(readings, TemporalParty: temporalParty);
        }

        if (roleCarriers.Count == 1)
        {
            // A lone role carrier with no direction is the subject's own value.
            readings.Add(new(subject!, RelationKind.Leaf, roleCarriers[0].Q, null, -1, -1, 0, commonMeasure));
            return new(readings, TemporalParty: temporalParty);
        }

        if (roleCarriers.Count == 0 && measureLocal >= 0)
        {
            // A measure share alone compares the subject with the reference, or with the clause's only other party.
            string? otherParty = refParty ?? SoleNonSubjectParty(language, tree, subjectTok, subject!);
            // A measure share compared with its own subject is not a comparison.
            if (otherParty is null || string.Equals(otherParty, subject, StringComparison.OrdinalIgnoreCase)) return default;
            readings.Add(new(subject!, RelationKind.Affine, -1, otherParty, measureLocal, -1, 0, MathMeasureKind.Count));
            return new(readings, TemporalParty: temporalParty);
        }

        return default;
    }

    /// <summary>The only party of the tree other than the subject, or null when there is none or several.</summary>
    private static string? SoleNonSubjectParty(ILanguage language, DependencyTree tree, int? subjectTok, string subject)
    {
        int? other = null;
        for (int i = 1; i <= tree.Count; i++)
        {
            // Comparison is by surface name, so repeated mentions of the subject under other
            // tokens are also excluded.
            if (i == subjectTok || !IsPartyToken(language, tree, i)) continue;
            string name = PartySurface(tree, i);
            if (string.Equals(name, subject, StringComparison.OrdinalIgnoreCase)) continue;
            // Several other parties leave the reference open.
            if (other is not null) return null;
            other = i;
        }
        return other is { } tok ? PartySurface(tree, tok) : null;
    }

    /// <summary>The party a proper-noun modifier names on a common-noun subject -- "John's Wednesday".</summary>
    private static int? NameOfSubject(ILanguage language, DependencyTree tree, int noun)
    {
        int? name = null;
        foreach ((int kid, string kRel) in tree.Children(noun))
        {
            string baseRel = BaseRel(kRel);
            if (baseRel is not "nmod" and not "appos" and not "flat") continue;
            if (tree.Upos(kid) != "PROPN") continue;
            if (!IsPartyToken(language, tree, kid)) continue;
            // Two proper-noun party modifiers make the subject ambiguous, so none is chosen.
            if (name is not null) return null;
            name = kid;
        }
        return name;
    }

    /// <summary>The sole month or weekday name in an oblique or nominal-modifier role of the clause; null when none or several.</summary>
    private static int? TemporalPeriodPartyOf(ILanguage language, DependencyTree tree, int clauseHead, int[] clauseOf)
    {
        int? periodTok = null;
        for (int i = 1; i <= tree.Count; i++)
        {
            if (clauseOf[i] != clauseHead) continue;
            string baseRel = BaseRel(tree.RelationOf(i));
            if (baseRel != "obl" && baseRel != "nmod") continue;
            string word = tree.Surface(i);
            if (!IsTemporalPeriodName(language, word)) continue;
            // Two period names in the clause leave the party undecided.
            if (periodTok is not null) return null;
            periodTok = i;
        }
        return periodTok;
    }

    /// <summary>Whether a word is a full month or weekday name.</summary>
    private static bool IsTemporalPeriodName(ILanguage language, string word)
    {
        foreach (string name in language.MonthNamesFull)
            if (string.Equals(name, word, StringComparison.OrdinalIgnoreCase)) return true;
        foreach (string name in language.WeekdayNamesFull)
            if (string.Equals(name, word, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>The (anchor, reference) nouns of a noun-complement comparative clause, when the clause reads one and only one; otherwise null.</summary>
    private static (int Anchor, int Reference)? MaterialComparativeOf(ILanguage language, DependencyTree tree,
        int clauseHead, int[] clauseOf)
    {
        (int Anchor, int Reference)? found = null;
        for (int anchor = 1; anchor <= tree.Count; anchor++)
        {
            if (clauseOf[anchor] != clauseHead || tree.Upos(anchor) != "NOUN") continue;
            int? anchorComponent = SoleCompoundOf(language, tree, anchor);
            if (anchorComponent is not { } anchorDetBase) continue;
            foreach ((int phraseHead, string phraseRel) in tree.Children(anchor))
            {
                if (BaseRel(phraseRel) != "nmod") continue;
                if (!HasComparativeCase(language, tree, phraseHead)) continue;
                // Both nouns must have the same surface form and differ only by their compound
                // modifier. Example: "apple juice than orange juice" yields the parties apple and
                // orange.
                if (tree.Surface(phraseHead) != tree.Surface(anchor)) continue;
                int? refComponent = SoleCompoundOf(language, tree, phraseHead);
                if (refComponent is not { } refDetBase) continue;
                if (tree.Surface(refDetBase) == tree.Surface(anchorDetBase)) continue;
                // A second match makes the clause ambiguous, so the method returns null.
                if (found is not null) return null;
                found = (anchorDetBase, refDetBase);
            }
        }
        return found;
    }

    /// <summary>
    /// The measured anchor of a clause that names no party: its one numeral-modified quantity, with no direction,
    /// counting a noun whose sole compound modifier is taken as the party holding that value.
    /// </summary>
    private static ClauseReading MaterialAnchorOf(ILanguage language, DependencyTree tree, SituationModel model,
        int clauseHead, int[] clauseOf, List<(int Q, int Token)> localQs)
    {
        int valueLocal = -1;
        int valueToken = -1;
        foreach ((int q, int tok) in localQs)
        {
            if (clauseOf[tok] != clauseHead) continue;
            SituationQuantity quantity = model.Quantities[q];
            if (quantity.IsPercent || quantity.IsAggregate || quantity.IsShell) continue;
            if (quantity.IsScaleFactor) return default;
            if (valueLocal >= 0) return default;
            valueLocal = q;
            valueToken = tok;
        }
        if (valueLocal < 0) return default;
        // The value must modify its holder noun as a numeral. A directional word on the holder or
        // the clause disqualifies it as an anchor.
        if (BaseRel(tree.RelationOf(valueToken)) != "nummod") return default;
        if (DirectionOf(language, tree, clauseHead, valueToken) != 0) return default;
        int holder = tree.HeadOf(valueToken);
        if (holder <= 0 || tree.Upos(holder) != "NOUN") return default;
        int? propertyTok = SoleCompoundOf(language, tree, holder);
        if (propertyTok is not { } prop) return default;
        return new([new(PartySurface(tree, prop), RelationKind.Leaf, valueLocal, null, -1, -1, 0, MeasureOf(model.Quantities[valueLocal]))],
            MaterialAnchor: true);
    }

    /// <summary>The members of an appositive or coordinated chain of parties, each read as its own relation
    /// group from the quantities it governs. Null when the chain is not read this way; the caller then leaves
    /// it unread.</summary>
    private static List<List<SituationRelation>>? ReadAppositiveChain(ILanguage language,
        DependencyTree tree, SituationModel model, int clauseHead, int chainRoot, List<(int Q, int Token)> localQs)
    {
        // Parties = the root plus every appositive or conjoined noun below it.
        List<int> parties = [chainRoot];
        Stack<int> stack = new();
        stack.Push(chainRoot);
        while (stack.Count > 0)
        {
            int head = stack.Pop();
            foreach ((int child, string rel) in tree.Children(head))
            {
                string baseRel = BaseRel(rel);
                if (baseRel is not "appos" and not "conj") continue;
                if (tree.Upos(child) is not ("NOUN" or "PROPN")) continue;
                parties.Add(child);
                stack.Push(child);
            }
        }
        // A chain needs at least two members, or it is not a chain.
        if (parties.Count < 2) return null;
        // Sorting puts the members into sentence order. The reference search below relies on that
        // order to bound each member's window up to the next member.
        parties.Sort();

        Dictionary<int, string> nameOf = [];
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        foreach (int party in parties)
        {
            // Each member is named through its complement-under-case chain; the names must be distinct
            // content nouns.
            int ownerTok = OfComplementHead(language, tree, party);
            string? attempt = tree.Upos(ownerTok) is "NOUN" or "PROPN" ? PartySurface(tree, ownerTok) : null;
            if (attempt is null || language.IsFunctionWord(attempt)) return null;
            // Duplicate member names would merge parties, so the chain is rejected.
            if (!names.Add(attempt)) return null;
            nameOf[party] = attempt;
        }

        // Each quantity belongs to its nearest chain member among itself and its ancestors.
        Dictionary<int, List<(int Q, int Tok)>> qualifiersOf = [];
        foreach (int party in parties) qualifiersOf[party] = [];
        foreach ((int q, int tok) in localQs)
        {
            int holder = NearestChainAncestor(tree, parties, tok);
            // Quantities under no chain member are ignored. A quantity under several members goes
            // to the nearest one only.
            if (holder > 0) qualifiersOf[holder].Add((q, tok));
        }

        // Comparative arguments of the clause head, outside the chain, that name one of the chain's parties.
        List<(int Tok, string Party)> predicateArgs = [];
        foreach ((int child, string childRel) in tree.Children(clauseHead))
        {
            string baseRel = BaseRel(childRel);
            if (baseRel is not ("nmod" or "obl")
                || !HasComparativeCase(language, tree, child)
                || NearestChainAncestor(tree, parties, child) > 0) continue;
            string argName = PartySurface(tree, OfComplementHead(language, tree, child));
            if (names.Contains(argName)) predicateArgs.Add((child, argName));
        }

        List<List<SituationRelation>> readings = [];
        bool conjoined = false;
        HashSet<int> used = [];
        for (int pi = 0; pi < parties.Count; pi++)
        {
            int party = parties[pi];
            // A scale factor or an adverbial quantity is the member's scale; at most one numeral-modified
            // quantity is its count.
            int valueQ = -1;
            List<int> bound = [];
            foreach ((int q, int tok) in qualifiersOf[party])
            {
                SituationQuantity quantity = model.Quantities[q];
                if (quantity.IsPercent || quantity.IsAggregate || quantity.IsShell) continue;
                if (quantity.IsScaleFactor || (tree.Upos(tok) == "ADV" && BaseRel(tree.RelationOf(tok)) == "advmod"))
                {
                    if (valueQ >= 0) return null;
                    valueQ = q;
                    continue;
                }
                // Any other kind of quantity under a member makes the chain unreadable as a whole.
                if (BaseRel(tree.RelationOf(tok)) != "nummod") return null;
                bound.Add(q);
            }
            // A member with no quantity contributes no group but stays in the name set, so it can
            // still be referenced.
            if (valueQ < 0 && bound.Count == 0) continue;
            if (bound.Count > 1) return null;

            int direction = 0;
            foreach ((int modKid, string modRel) in tree.Children(party))
            {
                string modBase = BaseRel(modRel);
                if (modBase != "amod" && modBase != "advmod") continue;
                int dir = language.ComparativeDirection(tree.Surface(modKid));
                if (dir != 0) { direction = dir; break; }
            }

            // The reference is a comparative complement of the member itself, else the first unused clause-level
            // comparative argument lying between this member and the next.
            string? refParty = null;
            foreach ((int prepKid, string prepRel) in tree.Children(party))
            {
                if (BaseRel(prepRel) != "nmod") continue;
                if (!HasComparativeCase(language, tree, prepKid)) continue;
                string argName = PartySurface(tree, OfComplementHead(language, tree, prepKid));
                // A member's comparative complement must name another chain member. Otherwise the
                // chain is rejected instead of reading a partial reference.
                if (!names.Contains(argName)) return null;
                if (refParty is not null) return null;
                refParty = argName;
            }
            if (refParty is null)
            {
                // The last member's window extends to the end of the sentence.
                int next = pi + 1 < parties.Count ? parties[pi + 1] : int.MaxValue;
                for (int ai = 0; ai < predicateArgs.Count; ai++)
                {
                    if (used.Contains(ai)) continue;
                    (int argTok, string argName) = predicateArgs[ai];
                    // Only arguments strictly between this member and the next count. Two such
                    // arguments make the reference ambiguous.
                    if (argTok <= party || argTok >= next) continue;
                    if (refParty is not null) return null;
                    refParty = argName;
                    used.Add(ai);
                }
            }

            if (refParty is not null && string.Equals(refParty, nameOf[party], StringComparison.OrdinalIgnoreCase)) return null;

            MathMeasureKind measure = bound.Count > 0 ? MeasureOf(model.Quantities[bound[0]]) : MathMeasureKind.Count;
            if (valueQ >= 0)
            {
                if (refParty is null) return null;
                // A scale with a counted quantity needs a direction to say which way the count
                // applies.
                if (bound.Count == 1 && direction == 0) return null;
                conjoined = true;
                readings.Add(bound.Count == 1
                    ? [new(nameOf[party], RelationKind.Affine, -1, refParty, valueQ, bound[0], direction, measure)]
                    : [new(nameOf[party], RelationKind.Affine, -1, refParty, valueQ, -1, 0, measure)]);
            }
            else if (direction != 0)
            {
                if (refParty is null) return null;
                conjoined = true;
                // With no scale, direction requires bound, which holds exactly one entry because
                // of the empty and multiple checks above.
                readings.Add([new(nameOf[party], RelationKind.Affine, -1, refParty, -1, bound[0], direction, measure)]);
            }
            else
            {
                // With neither scale nor direction the member holds its own count and names no reference.
                if (refParty is not null) return null;
                readings.Add([new(nameOf[party], RelationKind.Leaf, bound[0], null, -1, -1, 0, measure)]);
            }
        }
        // At least one member must be comparative, and at least two groups must come out. Plain
        // counts alone are left to other readers.
        if (!conjoined || readings.Count < 2) return null;
        return readings;
    }

    /// <summary>The nearest of <paramref name="idx"/> and its ancestors that lies in the chain; zero when none.</summary>
    private static int NearestChainAncestor(DependencyTree tree, List<int> chain, int idx)
    {
        // The step cap bounds the ancestor walk on a cyclic tree.
        for (int cur = idx, step = 0; cur != 0 && step++ <= tree.Count; cur = tree.HeadOf(cur))
            if (chain.Contains(cur)) return cur;
        return 0;
    }

    /// <summary>Descends a nominal's complement-under-case chain to the head being complemented.</summary>
    /// <remarks><c>four majors from 67 universities in the Netherlands</c>: the country is named by the
    /// case sitting on the university, not on "majors", so its party is reached two levels down through
    /// whatever intermediate heads carry case links of their own.</remarks>
    private static int OfComplementHead(ILanguage language, DependencyTree tree, int head)
    {
        int current = head;
        for (int step = 0; step++ <= tree.Count;)
        {
            int? complement = null;
            foreach ((int kid, string kRel) in tree.Children(current))
                if (BaseRel(kRel) == "nmod" && HasNounComplementCase(language, tree, kid))
                {
                    // With two "of"-style complements the descent cannot choose one, so it stops
                    // at the current head.
                    if (complement is not null) return current;
                    complement = kid;
                }
            if (complement is not { } next) return current;
            current = next;
        }
        return current;
    }

    /// <summary>Whether a node carries a <c>case</c> marker that is a noun-complement preposition ("of").</summary>
    private static bool HasNounComplementCase(ILanguage language, DependencyTree tree, int idx)
    {
        foreach ((int kid, string rel) in tree.Children(idx))
            if (BaseRel(rel) == "case" && language.IsNounComplementPreposition(tree.Surface(kid))) return true;
        return false;
    }

    /// <summary>The sole <c>compound</c> modifier of a noun, when it is a content noun, proper noun or
    /// adjective; null otherwise.</summary>
    private static int? SoleCompoundOf(ILanguage language, DependencyTree tree, int noun)
    {
        int? found = null;
        foreach ((int kid, string kRel) in tree.Children(noun))
        {
            string baseRel = BaseRel(kRel);
            if (baseRel != "compound") continue;
            // More than one compound modifier means no sole modifier exists.
            if (found is not null) return null;
            found = kid;
        }
        if (found is not { } t) return null;
        string cpos = tree.Upos(t);
        if (cpos != "NOUN" && cpos != "PROPN" && cpos != "ADJ") return null;
        return language.IsFunctionWord(tree.Surface(t)) ? null : t;
    }

    /// <summary>The subject head of a clause: the last <c>nsubj</c> / <c>csubj</c> before the clause head,
    /// else the first one after it.</summary>
    private static int? SubjectTokenOf(DependencyTree tree, int clauseHead)
    {
        int? before = null;
        int? after = null;
        foreach ((int kid, string kRel) in tree.Children(clauseHead))
        {
            string baseRel = BaseRel(kRel);
            if (baseRel != "nsubj" && baseRel != "csubj") continue;
            // The last subject before the head overrides earlier ones, while only the first
            // subject after the head is kept.
            if (kid < clauseHead)
                before = kid;
            else if (after is null)
                after = kid;
        }
        return before ?? after;
    }

    /// <summary>The party among a head's <c>nmod</c> children: its sole comparative complement, else its only
    /// other party complement; null when the choice is ambiguous.</summary>
    private static int? NmodParty(ILanguage language, DependencyTree tree, int head)
    {
        int? comparative = null;
        int? predicate = null;
        int predicateCount = 0;
        foreach ((int kid, string kRel) in tree.Children(head))
        {
            if (BaseRel(kRel) != "nmod") continue;
            if (!IsPartyToken(language, tree, kid)) continue;
            if (HasComparativeCase(language, tree, kid))
            {
                if (comparative is not null) return null;
                comparative = kid;
            }
            else
            {
                predicate = kid;
                predicateCount++;
            }
        }
        // A comparative complement takes precedence. Otherwise a single plain party complement is
        // used, and several yield null.
        return comparative ?? (predicateCount == 1 ? predicate : null);
    }

    /// <summary>The clause's comparison reference: its sole party <c>nmod</c> under a comparative case, else its
    /// only non-subject party when the clause carries a comparative marker; otherwise null.</summary>
    private static string? ReferencePartyOf(ILanguage language, DependencyTree tree, int clauseHead, int[] clauseOf, int? subjectTok)
    {
        int? reference = null;
        List<int> candidates = [];
        bool referential = false;
        for (int i = 1; i <= tree.Count; i++)
        {
            if (clauseOf[i] != clauseHead) continue;
            string surface = tree.Surface(i);
            // The marker may appear on any token of the clause, including the subject, so it is
            // checked before the party filter.
            if (language.IsComparativeParticle(surface) || language.IsScaleComparisonMarker(surface)) referential = true;
            if (i == subjectTok || !IsPartyToken(language, tree, i)) continue;
            candidates.Add(i);
            if (BaseRel(tree.RelationOf(i)) != "nmod") continue;
            if (!HasComparativeCase(language, tree, i)) continue;
            // Two comparative party complements make the reference ambiguous.
            if (reference is not null) return null;
            reference = i;
        }

        if (reference is { } t) return PartySurface(tree, t);
        // Without a case-marked reference, the marker lets the only other party stand in as the
        // reference.
        if (referential && candidates.Count == 1) return PartySurface(tree, candidates[0]);
        return null;
    }

    /// <summary>Whether the nominal at <paramref name="idx"/> carries a comparative case or mark — a comparative
    /// particle such as "than", or a scale-comparison marker.</summary>
    private static bool HasComparativeCase(ILanguage language, DependencyTree tree, int idx)
    {
        foreach ((int kid, string rel) in tree.Children(idx))
        {
            string baseRel = BaseRel(rel);
            if (baseRel != "case" && baseRel != "mark") continue;
            string surface = tree.Surface(kid);
            if (language.IsComparativeParticle(surface) || language.IsScaleComparisonMarker(surface))
                return true;
        }
        return false;
    }

    /// <summary>Whether a token names a discourse party: a proper noun, or a capitalized common noun, that is not a
    /// function word and carries no secondary determiner.</summary>
    private static bool IsPartyToken(ILanguage language, DependencyTree tree, int idx)
    {
        var children = tree.Children(idx);
        foreach ((int c, string cRel) in children)
        {
            string childRel = BaseRel(cRel);
            // A secondary determiner on the noun disqualifies it as a named party, even when the
            // noun is a proper noun.
            if ((childRel == "amod" || childRel == "det") && language.IsSecondaryDeterminer(tree.Surface(c)))
                return false;
        }

        string pos = tree.Upos(idx);
        if (pos == "PROPN")
            return !language.IsFunctionWord(tree.Surface(idx));
        if (pos != "NOUN") return false;

        string original = tree.SurfaceOriginal(idx);
        // A capitalized common noun needs at least two characters, so single capital letters are
        // not read as parties.
        if (original.Length >= 2 && char.IsUpper(original[0]) && char.IsLetter(original[0]))
            return !language.IsFunctionWord(tree.Surface(idx));
        return false;
    }

    /// <summary>The first party <c>compound</c> preceding a clause head, read as the clause's subject.</summary>
    private static int? CompoundSubjectOf(ILanguage language, DependencyTree tree, int root)
    {
        foreach ((int kid, string kRel) in tree.Children(root))
        {
            if (kid < root && BaseRel(kRel) == "compound" && IsPartyToken(language, tree, kid)) return kid;
        }
        return null;
    }

    /// <summary>Direction of the ordering relation for a clause: the comparative direction of the quantity's head
    /// or the clause head, or of an <c>amod</c> / <c>advmod</c> child of either. Zero when none carries one.</summary>
    private static int DirectionOf(ILanguage language, DependencyTree tree, int clauseHead, int valueLocal)
    {
        int holder = tree.HeadOf(valueLocal);
        // The quantity's head is tried before the clause head, so a direction word near the number
        // wins.
        foreach (int anchor in (int[])[holder, clauseHead])
        {
            // A quantity attached to the root has holder 0, which is skipped.
            if (anchor <= 0) continue;
            int dir = language.ComparativeDirection(tree.Surface(anchor));
            if (dir != 0) return dir;
            foreach ((int kid, string kRel) in tree.Children(anchor))
            {
                string baseRel = BaseRel(kRel);
                if (baseRel != "amod" && baseRel != "advmod") continue;
                int adjective = language.ComparativeDirection(tree.Surface(kid));
                if (adjective != 0) return adjective;
            }
        }
        return 0;
    }

    // ── Surface utilities ──────────────────────────────────────────

    private static string PartySurface(DependencyTree tree, int idx)
    {
        // Party names are trimmed of trailing punctuation, cut at the first apostrophe ("John's"
        // becomes "john") and lower-cased. An apostrophe at index 0 is kept.
        string raw = tree.SurfaceOriginal(idx).TrimEnd('.', ',', ';', ':', '?', '!');
        int apostrophe = raw.IndexOf('\'');
        if (apostrophe > 0) raw = raw[..apostrophe];
        return raw.ToLowerInvariant();
    }

    private static MathMeasureKind MeasureOf(SituationQuantity q)
    {
        // The order of these checks settles quantities that carry several flags. Money is checked
        // first, and Count is the fallback.
        if (q.IsMoney) return MathMeasureKind.Money;
        if (q.IsLength) return MathMeasureKind.Length;
        if (q.IsWeight) return MathMeasureKind.Weight;
        if (q.IsVolume) return MathMeasureKind.Volume;
        if (q.IsTemporal) return MathMeasureKind.Temporal;
        if (q.IsRate) return MathMeasureKind.Rate;
        return MathMeasureKind.Count;
    }

    /// <summary>The colon-delimited head of a Universal Dependencies relation: "nsubj:pass" reads as "nsubj" and
    /// "obl:npmod" as "obl", as every rule in this class treats it.</summary>
    private static string BaseRel(string rel)
    {
        int colon = rel.IndexOf(':');
        // A relation without a colon is returned unchanged.
        return colon >= 0 ? rel[..colon] : rel;
    }
}
