/*
 * Turns a free-text question into a QueryPlan tree by parsing it into a dependency tree and
 * matching clause shapes against it. ComposePlan trims and splits the question and rejects
 * write-style leads. It may retry on a trailing polar span after the last comma, semicolon or
 * period, then parses, finds the root and splits the sentence into clauses. Each clause goes
 * through CompileClause, which tries an ordered cascade of TryCompile* matchers and returns the
 * first plan produced, else falls back to naming, superlative or filtered-set plans built from the
 * asked nominal. Helper methods build SetExpr chains, where an OfTypeSet is wrapped by successive
 * FilterSet layers, along with entity keys and display strings. All state lives in locals of each
 * call, and ComposeTask lifts the composed plan into an IntentTask.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brabevex.Engine.Grammar;
using Brabevex.Engine.Grammar.DependencyParser;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.Understanding;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Reason.IntentIr;

public static partial class IntentGeometry
{
    /// <summary>
    /// Hands ComposePlan's result to IntentTaskLift.FromPlan unchanged, including the null result
    /// produced when no clause compiles.
    /// </summary>
    public static IntentTask ComposeTask(ILanguage lang, Func<string, bool> isKnownWord, string question) =>
        IntentTaskLift.FromPlan(ComposePlan(lang, isKnownWord, question));

    /// <summary>
    /// Returns null when the question has no words, opens with an unambiguous write lead, has no
    /// parse root, or yields no compiled clause. A single plan is returned as is, and several plans
    /// are wrapped in one ConjoinPlan in clause order.
    /// </summary>
    public static QueryPlan? ComposePlan(ILanguage lang, Func<string, bool> isKnownWord, string question)
    {
        // All three inputs are required; isKnownWord is passed down to every singularisation,
        // superlative and lemma check below.
        ArgumentNullException.ThrowIfNull(lang);
        ArgumentNullException.ThrowIfNull(isKnownWord);
        ArgumentNullException.ThrowIfNull(question);

        // Word splitting uses the trimmed question with sentence terminators removed, but the
        // write-lead check and trailing-span search below read the raw question again.
        IReadOnlyList<string> words = lang.SplitWords(lang.TrimSentenceTerminators(question.Trim()));
        if (words.Count == 0)
            return null;

        // A question that opens like a write request produces no query plan at all, even if it
        // would otherwise parse as a question.
        if (lang.IsUnambiguousWriteLead(question))
            return null;

        // The lowercased first word serves both as the gate for the trailing-span retry and as the
        // auxiliary later handed to the root clause.
        string leadLower = words[0].ToLowerInvariant();
        // The trailing-span retry runs only when the question does not already open with a polar
        // or modal auxiliary. For example, "Nice weather, is it raining?" is recomposed from "is
        // it raining". The tail is always a strict suffix of the sentence, so each recursive call
        // works on less text.
        if (!lang.IsPolarYesNoAux(leadLower) && !lang.IsModalAux(leadLower))
        {
            string? tail = TryTrailingPolarSpan(lang, question);
            if (tail != null)
                return ComposePlan(lang, isKnownWord, tail);
        }

        // Token indices in the tree are 1-based, and head 0 marks the root; Root returns 0 when no
        // token has head 0, and that ends composition.
        DependencyTree parse = new(DependencyPipeline.Parse(words));
        int root = Root(parse);
        if (root == 0)
            return null;

        // Only the root clause gets the leading auxiliary, and only when that first word really is
        // a polar or modal auxiliary; conjoined clauses are compiled without one.
        string aux = leadLower;
        bool polarLead = lang.IsPolarYesNoAux(aux) || lang.IsModalAux(aux);
        // ands collects compiled clauses in clause order; inherited is the base set of the first
        // compiled clause, which later clauses may reuse.
        List<QueryPlan> ands = [];
        SetExpr? inherited = null;
        // Clauses yields the root first and then its qualifying conjuncts, so the root clause is
        // always compiled before any conjunct.
        foreach (int clauseRoot in Clauses(parse, root))
        {
            // Passing a null leadingAux to conjunct clauses turns off every holds matcher in
            // CompileClause that is gated on an auxiliary lead.
            QueryPlan? piece = CompileClause(
                lang,
                isKnownWord,
                parse,
                clauseRoot,
                inheritedSet: inherited,
                leadingAux: polarLead && clauseRoot == root ? aux : null);
            // A clause that matches no shape is dropped silently; the remaining clauses still
            // compose.
            if (piece is null)
                continue;
            // Only the first compiled clause supplies the inherited set, because ??= never
            // overwrites it. SetOf maps plan kinds it does not unwrap to OfTypeSet(""). In
            // CompileClause the inherited set is read only by the superlative fallback for clauses
            // with no asked nominal.
            inherited ??= SetOf(piece);
            ands.Add(piece);
        }

        // Zero pieces gives null, one piece is returned directly, and two or more become a
        // ConjoinPlan over the list.
        return ands.Count switch
        {
            0 => null,
            1 => ands[0],
            _ => new ConjoinPlan(ands),
        };
    }

    /// <summary>
    /// Scans tokens in index order and returns the first whose head is 0; when several tokens have
    /// head 0, the lowest index wins.
    /// </summary>
    private static int Root(DependencyTree t)
    {
        for (int i = 1; i <= t.Count; i++)
        {
            if (t.HeadOf(i) == 0)
                return i;
        }

        return 0;
    }

    /// <summary>Second pass for comma-tail polar spans mis-embedded by the parser.</summary>
    private static string? TryTrailingPolarSpan(ILanguage lang, string question)
    {
        // Recomputes the trimmed sentence from the raw question, independently of the word split
        // in ComposePlan.
        string sentence = lang.TrimSentenceTerminators(question.Trim());
        // The split point is the last comma, semicolon or period, whichever comes latest, and is
        // -1 when none occurs. For example, in "Nice day, is it raining" the comma at index 8 is
        // chosen.
        int split = Math.Max(sentence.LastIndexOf(','), sentence.LastIndexOf(';'));
        split = Math.Max(split, sentence.LastIndexOf('.'));
        // Rejects sentences with no separator, and sentences whose separator is the final
        // character so that nothing follows it.
        if (split < 0 || split + 1 >= sentence.Length)
            return null;

        string tail = sentence[(split + 1)..].Trim();
        // Tails shorter than three characters after trimming are ignored.
        if (tail.Length < 3)
            return null;

        // The null separator splits on whitespace. The tail is trimmed and at least three
        // characters long, so element 0 exists. The first word then loses trailing ? . !
        // characters and is lowercased before the auxiliary test.
        string head = tail.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)[0]
            .TrimEnd('?', '.', '!')
            .ToLowerInvariant();
        // Only a tail that opens with a polar or modal auxiliary is returned, which keeps the
        // recursive call in ComposePlan from looping back into this method.
        if (!lang.IsPolarYesNoAux(head) && !lang.IsModalAux(head))
            return null;
        // Guarantees that the returned tail is strictly shorter than the sentence it came from.
        if (tail.Length >= sentence.Length)
            return null;
        return tail;
    }

    /// <summary>Root plus conjuncts that carry their own subject or copula.</summary>
    private static List<int> Clauses(DependencyTree t, int root)
    {
        // The root is always the first clause, whatever its shape.
        List<int> clauses = [root];
        // A conjunct counts as its own clause only if it has its own nsubj or cop child. Other
        // conjuncts, such as coordinated verbs sharing one subject, stay inside the root clause.
        foreach (int conj in t.ChildrenWith(root, "conj"))
        {
            if (t.FirstChild(conj, "nsubj") is not null || t.FirstChild(conj, "cop") is not null)
                clauses.Add(conj);
        }

        return clauses;
    }

    /// <summary>Inheritable domain from a compiled clause — unwrap filters to the base set.</summary>
    private static SetExpr SetOf(QueryPlan plan) => plan switch
    {
        NamePlan n => n.Set,
        CountPlan c => c.Set,
        ExtremePlan x => x.Set,
        NearestPlan nb => nb.Set,
        _ => new OfTypeSet(""),
    };

    /// <summary>
    /// Single-clause compiler; suited clauses inherit <paramref name="inheritedSet"/> when they have no head noun of their own.
    /// </summary>
    private static QueryPlan? CompileClause(
        ILanguage lang,
        Func<string, bool> isKnownWord,
        DependencyTree t,
        int clauseRoot,
        SetExpr? inheritedSet,
        string? leadingAux)
    {
        // The matchers run in a fixed order and the first non-null plan wins, so a question
        // fitting several shapes is decided by the earliest one. Any "how many NOUN" clause is
        // always a count, and moving a matcher changes which plan later questions receive.
        if (HowManyNoun(t, clauseRoot) is int counted)
            return CompileCount(lang, isKnownWord, t, clauseRoot, counted);

        // Age questions are checked before how-often and describe, because "how old" would
        // otherwise trip the describe rejection of how-clauses.
        if (TryCompileAgeAtDeath(lang, isKnownWord, t, clauseRoot) is { } age)
            return age;

        if (TryCompileHowOften(lang, isKnownWord, t, clauseRoot) is { } often)
            return often;

        // The verb-based differ-from shape is tried before the similarity shape and the noun-based
        // difference shape later on.
        if (TryCompileDifferFrom(lang, isKnownWord, t, clauseRoot) is { } differ)
            return differ;

        if (TryCompileSimilarityDifference(lang, isKnownWord, t, clauseRoot) is { } simDiff)
            return simDiff;

        if (TryCompileHowWhyAction(lang, isKnownWord, t, clauseRoot) is { } howWhy)
            return howWhy;

        // Describe runs before every holds matcher, but it returns null on polar or copular leads
        // itself, so those still reach the holds matchers below.
        if (TryCompileDescribe(lang, isKnownWord, t, clauseRoot, leadingAux) is { } describe)
            return describe;

        // Possession holds ("Does X have Y?") and part-of holds are tried only when the root
        // clause opens with an auxiliary.
        if (leadingAux is not null && TryCompileHasHolds(lang, isKnownWord, t, clauseRoot, leadingAux) is { } has)
            return has;

        if (leadingAux is not null && TryCompilePartOfHolds(lang, isKnownWord, t, clauseRoot, leadingAux) is { } partOf)
            return partOf;

        // The generic holds matcher runs only for copula or modal leads; other polar leads such as
        // "did" skip it and fall through to the action and project paths.
        if (leadingAux is not null && (lang.IsCopulaForm(leadingAux) || lang.IsModalAux(leadingAux)))
        {
            if (TryCompileHolds(lang, isKnownWord, t, clauseRoot, leadingAux) is { } holds)
                return holds;
        }

        // Opinion-topic describe detects a modal host on its own, so it may match even without a
        // leading auxiliary.
        if (TryCompileOpinionTopicDescribe(lang, isKnownWord, t, clauseRoot, leadingAux) is { } opinion)
            return opinion;

        // Modal verb holds, kind holds, action holds and location holds each have their own lead
        // gate. These four are tried in this order after the opinion check.
        if (leadingAux is not null && lang.IsModalAux(leadingAux)
            && TryCompileModalVerbHolds(lang, isKnownWord, t, clauseRoot, leadingAux) is { } modalVerb)
        {
            return modalVerb;
        }

        if (leadingAux is not null && lang.IsCopulaForm(leadingAux)
            && TryCompileKindHolds(lang, isKnownWord, t, clauseRoot, leadingAux) is { } kind)
            return kind;

        if (leadingAux is not null
            && TryCompileActionHolds(lang, isKnownWord, t, clauseRoot, leadingAux) is { } actionHolds)
            return actionHolds;

        if (leadingAux is not null && lang.IsCopulaForm(leadingAux)
            && TryCompileLocationHolds(lang, isKnownWord, t, clauseRoot, leadingAux) is { } location)
        {
            return location;
        }

        // The matchers from here to the wh-type verb filter need no leading auxiliary and mostly
        // key on wh tokens, superlatives or role shapes.
        if (TryCompileNearest(lang, isKnownWord, t, clauseRoot) is { } nearest)
            return nearest;

        if (TryCompileDifference(lang, isKnownWord, t, clauseRoot) is { } difference)
            return difference;

        if (TryCompileRoleHolder(lang, t, clauseRoot) is { } role)
            return role;

        if (TryCompileProject(lang, isKnownWord, t, clauseRoot) is { } project)
            return project;

        if (TryCompileValue(lang, isKnownWord, t, clauseRoot) is { } value)
            return value;

        if (TryCompileWhTypeVerbFilter(lang, isKnownWord, t, clauseRoot) is { } whVerb)
            return whVerb;

        // This is the fallback once every shaped matcher has failed. AskedNominal picks the open
        // nominal and, for case-marked nominal roots, the root that filters it.
        int? asked = AskedNominal(lang, t, clauseRoot, out int? filterFromRoot);
        if (asked is null)
        {
            // Handles conjunct clauses such as a superlative adjective with a wh word but no
            // nominal of its own. The clause reuses the first clause's set, e.g.
            // ExtremePlan(inherited, "smallest").
            if (inheritedSet is not null && t.Upos(clauseRoot) == "ADJ" && lang.IsSuperlative(t.Surface(clauseRoot), isKnownWord)
                && WhTokenUnder(lang, t, clauseRoot) is not null)
            {
                return new ExtremePlan(inheritedSet, t.Surface(clauseRoot));
            }

            return null;
        }

        // An adjective-rooted superlative extremises the asked set by that adjective. For example,
        // "What is the largest city?" gives ExtremePlan(set of city, "largest").
        if (t.Upos(clauseRoot) == "ADJ" && lang.IsSuperlative(t.Surface(clauseRoot), isKnownWord))
            return new ExtremePlan(BuildSet(lang, isKnownWord, t, asked.Value, filterFromRoot), t.Surface(clauseRoot));

        // A superlative or ordinal modifier on the asked noun extremises by that modifier. The
        // first one found, in child order, wins. For example, "third" in "Name the third planet"
        // gives ExtremePlan(set of planet, "third").
        foreach (int amod in t.ChildrenWith(asked.Value, "amod"))
        {
            if (lang.IsSuperlative(t.Surface(amod), isKnownWord) || lang.IsOrdinal(t.Surface(amod)))
                return new ExtremePlan(BuildSet(lang, isKnownWord, t, asked.Value, filterFromRoot), t.Surface(amod));
        }

        SetExpr set = BuildSet(lang, isKnownWord, t, asked.Value, filterFromRoot);
        // Naming imperatives are verb roots whose surface is listed in lang.NamingImperatives,
        // compared case-insensitively.
        bool namedPartsImperative = t.Upos(clauseRoot) == "VERB"
            && lang.NamingImperatives.Contains(t.Surface(clauseRoot), StringComparer.OrdinalIgnoreCase);
        // Without a naming imperative, only a set narrowed by at least one filter becomes a
        // NamePlan. A plain OfTypeSet from a bare wh question gives null instead.
        if (set is not FilterSet && !namedPartsImperative)
            return null;

        // A meronym head noun with an "of" whole becomes a parts projection, ahead of the plain
        // naming plan.
        if (TryCompilePartsList(lang, isKnownWord, t, asked.Value, set) is { } parts)
            return parts;

        string askedSurface = t.Surface(asked.Value);
        // bare is true when singularising changes the surface, i.e. the asked noun was plural. For
        // example, "stars" becomes "star" and gives true, while "star" gives false.
        bool bare = !string.Equals(lang.SingularizeNoun(askedSurface, isKnownWord), askedSurface, StringComparison.Ordinal);
        // For a naming imperative over a singular noun, a numeric modifier ("name one country")
        // still sets bare.
        if (!bare && namedPartsImperative)
        {
            if (t.FirstChild(asked.Value, "nummod") is not null)
                bare = true;
        }

        return new NamePlan(set, bare);
    }

    /// <summary>
    /// Bare <c>which … VERB</c> with an nsubj whq noun — type set plus chained nmod/acl obj filters (e.g.
    /// “Which writers wrote books …”), or an agent narrowing when the verb has no clausal modifiers.
    /// </summary>
    private static QueryPlan? TryCompileWhTypeVerbFilter(
        ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int clauseRoot)
    {
        // Only verb roots qualify; naming imperatives and possession verbs are left to the naming
        // fallback and the project matcher.
        if (t.Upos(clauseRoot) != "VERB")
            return null;
        if (lang.NamingImperatives.Contains(t.Surface(clauseRoot), StringComparer.OrdinalIgnoreCase))
            return null;
        if (lang.IsPossessionVerb(t.Surface(clauseRoot)))
            return null;
        // The subject must be a NOUN or PROPN, which is the type to be filtered. A wh token must
        // also occur somewhere under the clause.
        if (t.FirstChild(clauseRoot, "nsubj") is not int subj || !IsNominal(t, subj))
            return null;
        if (WhTokenUnder(lang, t, clauseRoot) is null)
            return null;

        // Starts from the subject's own set, so subject modifiers may already count as narrowing.
        SetExpr set = BuildSet(lang, isKnownWord, t, subj, filterFromRoot: null);
        bool narrowed = set is FilterSet;
        // Chained oblique relations (e.g. "… by an author") on the verb head.
        foreach ((int obliqueRoot, string rel) in t.Children(clauseRoot))
        {
            // Every case-marked nominal obl, obj or nmod child of the verb wraps the set in child
            // order, with the preposition as relation. For example, "Which poets lived in Paris?"
            // gives FilterSet(OfTypeSet("poet"), "in", phrase of Paris).
            if (rel is not ("obl" or "obj" or "nmod"))
                continue;
            if (t.FirstChild(obliqueRoot, "case") is not int caseNode || !IsNominal(t, obliqueRoot))
                continue;
            set = new FilterSet(set, t.Surface(caseNode), t.Phrase(obliqueRoot));
            narrowed = true;
        }

        // With no filter from the subject or the verb's obliques, the clause is left to the
        // asked-nominal fallback.
        if (!narrowed)
            return null;

        string subjSurface = t.Surface(subj);
        // Same plural test as in CompileClause: bare is set when the subject surface changes under
        // singularisation.
        bool bare = !string.Equals(lang.SingularizeNoun(subjSurface, isKnownWord), subjSurface, StringComparison.Ordinal);
        return new NamePlan(set, bare);
    }

    /// <summary>
    /// How often does X act? — an <c>often</c> under the clause with a <c>how</c> advmod (on itself or on the
    /// clause root) over a verb with a nominal subject projects the action as an attribute phrase.
    /// </summary>
    private static QueryPlan? TryCompileHowOften(ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int clauseRoot)
    {
        // Finds the first "often" token, compared case-insensitively, whose head chain reaches the
        // clause root; tokens outside the clause are skipped.
        int oftenIdx = 0;
        for (int i = 1; i <= t.Count; i++)
        {
            if (!string.Equals(t.Surface(i), "often", StringComparison.OrdinalIgnoreCase))
                continue;
            if (!UnderClause(t, i, clauseRoot))
                continue;
            oftenIdx = i;
            break;
        }

        if (oftenIdx == 0)
            return null;

        bool hasHowModifier = false;
        // Accepts "how" either as an advmod of "often" itself or, failing that, as an advmod of
        // the clause root, to cover both parser attachments.
        foreach (int m in t.ChildrenWith(oftenIdx, "advmod"))
        {
            if (IsHowWord(lang, t.Surface(m)))
            {
                hasHowModifier = true;
                break;
            }
        }

        if (!hasHowModifier)
        {
            foreach (int m in t.ChildrenWith(clauseRoot, "advmod"))
            {
                if (IsHowWord(lang, t.Surface(m)))
                {
                    hasHowModifier = true;
                    break;
                }
            }
        }

        if (!hasHowModifier)
            return null;

        // After the how-often cue is confirmed, the clause still needs a verb root with a nominal
        // subject.
        if (t.Upos(clauseRoot) != "VERB")
            return null;

        if (t.FirstChild(clauseRoot, "nsubj") is not int subject || !IsNominal(t, subject))
            return null;

        string rawVerb = t.Surface(clauseRoot);
        // Copular and linking verbs are rejected, so "How often is X late?" does not become an
        // action projection.
        if (lang.IsCopulaForm(rawVerb) || lang.IsLinkingCopula(rawVerb))
            return null;

        // The plan is keyed by the singularised subject phrase and uses the verb surface as the
        // attribute. For example, "How often do cats sleep?" projects "sleep" for the key
        // singularised from "cats", displayed with its determiner.
        string actor = t.PhraseWithDeterminer(subject);
        return new ProjectPlan(
            lang.SingularizeNoun(t.Phrase(subject), isKnownWord),
            ProjectDirection.Forward,
            rawVerb,
            ProjectVia.AttributePhrase,
            actor);
    }

    /// <summary>
    /// Does X have Y? — aux/polar-lead clauses where the main verb is a possession verb
    /// (nsubj entity + obj attribute). Copular clauses use <see cref="TryCompileHolds"/>; other
    /// polar leads keep falling through to project / filter paths.
    /// </summary>
    private static QueryPlan? TryCompileHasHolds(
        ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int clauseRoot, string leadingAux)
    {
        // Only polar auxiliaries qualify; a modal lead that is not also polar falls through.
        if (!lang.IsPolarYesNoAux(leadingAux))
            return null;

        // The clause root itself must be a possession verb, with both its subject and object
        // nominal.
        if (!lang.IsPossessionVerb(t.Surface(clauseRoot)))
            return null;

        if (t.FirstChild(clauseRoot, "nsubj") is not int subj || !IsNominal(t, subj))
            return null;
        if (t.FirstChild(clauseRoot, "obj") is not int obj || !IsNominal(t, obj))
            return null;

        // Both sides are singularised phrases, and an empty result on either side abandons the
        // match.
        string subjSingular = lang.SingularizeNoun(t.Phrase(subj), isKnownWord);
        string objSingular = lang.SingularizeNoun(t.Phrase(obj), isKnownWord);
        if (subjSingular.Length == 0 || objSingular.Length == 0)
            return null;

        string actor = t.PhraseWithDeterminer(subj);
        // Besides plural copulas, the leads "do" and "have" also mark the claim as plural. For
        // example, "Do birds have feathers?" sets the flag, while "Does a bird have feathers?"
        // depends only on IsPluralCopula("does").
        bool pluralCopula = lang.IsPluralCopula(leadingAux)
            || string.Equals(leadingAux, "do", StringComparison.OrdinalIgnoreCase)
            || string.Equals(leadingAux, "have", StringComparison.OrdinalIgnoreCase);
        // Negation comes only from advmod children of the root that appear in
        // lang.NegationMarkers.
        bool negated = t.ChildrenWith(clauseRoot, "advmod")
            .Any(a => lang.NegationMarkers.Contains(t.Surface(a)));

        // HoldsPlan takes the subject key, the object key, the subject display with its
        // determiner, negation, and the plural flag.
        return new HoldsPlan(subjSingular, objSingular, actor, negated, pluralCopula);
    }

    /// <summary>
    /// Is X part of Y? — copular clauses whose nominal root is a meronym head noun (leaf/wing/part/member/…)
    /// carrying an <c>nmod of</c> whole. The holder is the nominal <c>nsubj</c>, or else the first content
    /// compound/amod/nmod child before the root.
    /// </summary>
    private static QueryPlan? TryCompilePartOfHolds(
        ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int clauseRoot, string leadingAux)
    {
        // Either the lead is a copula form or the root has its own cop child, so inverted and
        // non-inverted copular parses both pass.
        if (!lang.IsCopulaForm(leadingAux) && t.FirstChild(clauseRoot, "cop") is null)
            return null;

        // The root must be a nominal that the language lists as a meronym head noun.
        if (!IsNominal(t, clauseRoot) || !lang.IsMeronymHeadNoun(t.Surface(clauseRoot)))
            return null;

        int? whole = null;
        // The whole is the first nominal nmod of the root whose case marker is "of", compared
        // case-insensitively.
        foreach (int nmod in t.ChildrenWith(clauseRoot, "nmod"))
        {
            if (t.FirstChild(nmod, "case") is int caseNode
                && string.Equals(t.Surface(caseNode), "of", StringComparison.OrdinalIgnoreCase)
                && IsNominal(t, nmod))
            {
                whole = nmod;
                break;
            }
        }

        if (whole is not int wholeIdx)
            return null;

        // Holder detection: prefer an explicit nsubj nominal; otherwise fall back to the
        // first compound/amod/nmod child that isn't a function word.
        string? holderKey = null;
        string? holderDisplay = null;
        if (t.FirstChild(clauseRoot, "nsubj") is int subjIdx && IsNominal(t, subjIdx))
        {
            holderKey = t.Phrase(subjIdx);
            holderDisplay = t.PhraseWithDeterminer(subjIdx);
        }
        else
        {
            // In the fallback, only children placed before the root are considered, in child
            // order. The first content compound, amod or nmod that is a noun or proper noun
            // becomes the holder.
            foreach ((int childIdx, string rel) in t.Children(clauseRoot))
            {
                if (childIdx >= clauseRoot)
                    continue;
                if (rel is not ("compound" or "amod" or "nmod"))
                    continue;
                if (Brabevex.Engine.Tokens.OpClassExtensions.IsFunction(lang.Classify(t.Surface(childIdx))))
                    continue;
                if (!IsNominal(t, childIdx) && t.Upos(childIdx) is not ("PROPN" or "NOUN"))
                    continue;

                holderKey = t.Phrase(childIdx);
                // When the determiner hangs on the root noun rather than on the holder, it is
                // prefixed to the holder key for display; otherwise the holder's own determiner
                // phrase is used.
                holderDisplay = t.FirstChild(clauseRoot, "det") is int d
                    ? t.Surface(d) + " " + holderKey
                    : t.PhraseWithDeterminer(childIdx);
                break;
            }
        }

        if (holderKey is null || holderDisplay is null)
            return null;

        // Both holder and whole are singularised, and an empty result on either side rejects the
        // clause.
        string holderSingular = lang.SingularizeNoun(holderKey, isKnownWord);
        string wholeSingular = lang.SingularizeNoun(t.Phrase(wholeIdx), isKnownWord);
        if (holderSingular.Length == 0 || wholeSingular.Length == 0)
            return null;

        // Re-use HoldsPlan: the holder is the subject, the object is the whole.
        bool pluralCopula = lang.IsPluralCopula(leadingAux);
        bool negated = t.ChildrenWith(clauseRoot, "advmod")
            .Any(a => lang.NegationMarkers.Contains(t.Surface(a)));

        return new HoldsPlan(holderSingular, wholeSingular, holderDisplay, negated, pluralCopula);
    }

    /// <summary>
    /// Name the parts of X — a meronym head noun whose filter chain carries an <c>of</c> whole projects
    /// the whole's parts.
    /// </summary>
    private static QueryPlan? TryCompilePartsList(
        ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int asked, SetExpr named)
    {
        // Only meronym head nouns qualify; any other asked noun returns null so the caller builds
        // a NamePlan.
        if (!lang.IsMeronymHeadNoun(t.Surface(asked)))
            return null;

        string? whole = null;
        SetExpr cursor = named;
        // Walks the filter chain from the outermost FilterSet inward. Each later "of" filter
        // overwrites the earlier one, so the innermost non-empty "of" argument wins. For example,
        // FilterSet(FilterSet(OfTypeSet("part"), "of", "car"), "in", "garage") gives "car".
        while (cursor is FilterSet filter)
        {
            if (string.Equals(filter.Relation, "of", StringComparison.OrdinalIgnoreCase) && filter.Argument.Length > 0)
                whole = filter.Argument;
            cursor = filter.Source;
        }

        if (whole is null)
            return null;

        string wholeKey = lang.SingularizeNoun(whole, isKnownWord);
        if (wholeKey.Length == 0)
            return null;

        // The singularised whole serves as both lookup key and display, and the fixed verb "has"
        // is used with HasPart.
        return new ProjectPlan(wholeKey, ProjectDirection.Forward, "has", ProjectVia.HasPart, wholeKey);
    }

    // ---- Count queries: how many X? --------------------------------------

    private static int? HowManyNoun(DependencyTree t, int clauseRoot)
    {
        // Looks for the chain where "how" is headed by "many" and "many" by a NOUN under the
        // clause. Surfaces are compared with plain ordinal equality, unlike the case-insensitive
        // checks elsewhere. The first matching noun in token order is returned.
        for (int i = 1; i <= t.Count; i++)
        {
            if (t.Surface(i) != "how")
                continue;
            int many = t.HeadOf(i);
            if (many == 0 || t.Surface(many) != "many")
                continue;
            int noun = t.HeadOf(many);
            if (noun != 0 && t.Upos(noun) == "NOUN" && UnderClause(t, noun, clauseRoot))
                return noun;
        }

        return null;
    }

    private static bool UnderClause(DependencyTree t, int idx, int clauseRoot)
    {
        // Climbs the head chain from idx until head 0 and is true once it passes clauseRoot,
        // including when idx is the root itself. The loop relies on the head chain reaching 0.
        for (int i = idx; i != 0; i = t.HeadOf(i))
        {
            if (i == clauseRoot)
                return true;
        }

        return false;
    }

    private static QueryPlan CompileCount(
        ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int clauseRoot, int counted)
    {
        // The base set is the singularised phrase of the counted noun.
        SetExpr set = new OfTypeSet(lang.SingularizeNoun(t.Phrase(counted), isKnownWord));
        // A verb root, or an AUX root with its own subject, adds at most one verb filter.
        if (t.Upos(clauseRoot) == "VERB"
            || (t.Upos(clauseRoot) == "AUX" && t.FirstChild(clauseRoot, "nsubj") is not null))
        {
            string verb = t.Surface(clauseRoot);
            int? subj = t.FirstChild(clauseRoot, "nsubj");
            int? obj = t.FirstChild(clauseRoot, "obj");
            // The other argument is the subject when the counted noun is the object, otherwise the
            // object. For example, "How many books did Tolkien write?" with obj books gives
            // FilterSet(OfTypeSet("book"), "write", "Tolkien").
            int? other = obj == counted ? subj : obj;
            // When the root is a polar auxiliary, the filter uses the first real verb below it,
            // taking that verb's subject if no argument was found yet.
            if (lang.IsPolarYesNoAux(verb) && RealVerbBelow(t, clauseRoot) is int realVerb)
            {
                verb = t.Surface(realVerb);
                other ??= t.FirstChild(realVerb, "nsubj");
            }

            // The counted noun is never used to filter itself.
            if (other is int otherIdx && otherIdx != counted)
                set = new FilterSet(set, verb, t.Phrase(otherIdx));
        }

        // A membership scope is used only when no verb filter was added. For example, "players …
        // in the team" gives FilterSet(player set, "in", NounPhrase of team).
        if (set is not FilterSet && MembershipScope(lang, isKnownWord, t, counted) is { } scope)
            set = new FilterSet(set, scope.Preposition, t.NounPhrase(scope.Index));

        // Case-marked nmod children of the counted noun wrap the set last, so they end up
        // outermost.
        set = AttachNominalFilters(t, counted, set);
        return new CountPlan(set);
    }

    /// <summary>
    /// Membership scope for a count ("… in the team"): first nominal with a membership preposition,
    /// preferring a non-locative one over a locative one.
    /// </summary>
    private static (int Index, string Preposition)? MembershipScope(
        ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int counted)
    {
        (int Index, string Preposition)? best = null;
        // Starting with bestIsLocative set to true means the first match is always taken. After
        // that, only a non-locative candidate replaces a locative one. With "in" locative and "of"
        // not, "in X … of Y" picks Y, while "of Y … in X" keeps Y.
        bool bestIsLocative = true;
        for (int i = 1; i <= t.Count; i++)
        {
            // The counted noun cannot be its own scope, and every candidate needs a case child
            // with a membership preposition.
            if (i == counted)
                continue;
            if (t.FirstChild(i, "case") is not int caseNode)
                continue;
            string prep = t.Surface(caseNode);
            if (!lang.IsMembershipPreposition(prep))
                continue;
            // An "in" scope whose determiner is the language's indefinite article for that noun
            // ("in a team") is skipped.
            if (string.Equals(prep, "in", StringComparison.Ordinal) && HasIndefiniteDet(lang, isKnownWord, t, i))
                continue;

            bool locative = lang.IsLocativePreposition(prep) || lang.IsAmbiguousLocativePreposition(prep);
            if (best is null || (bestIsLocative && !locative))
            {
                best = (i, prep);
                bestIsLocative = locative;
            }
        }

        return best;
    }

    /// <summary>First clausal VERB/AUX below an auxiliary root, following ccomp/xcomp/acl/obj/nsubj arcs.</summary>
    private static int? RealVerbBelow(DependencyTree t, int clauseRoot)
    {
        // Depth-first search from the root using an explicit stack. Relation subtypes after a
        // colon are ignored, so "acl:relcl" counts as "acl".
        Stack<int> pending = new();
        pending.Push(clauseRoot);
        while (pending.Count > 0)
        {
            int node = pending.Pop();
            foreach ((int child, string rel) in t.Children(node))
            {
                int colon = rel.IndexOf(':');
                string relBase = colon < 0 ? rel : rel[..colon];
                // A ccomp, xcomp or acl child that is a VERB or AUX is returned at once. obj and
                // nsubj children are only searched through and never returned themselves.
                if ((relBase is "ccomp" or "xcomp" or "acl") && (t.Upos(child) is "VERB" or "AUX"))
                    return child;
                if (relBase is "ccomp" or "xcomp" or "acl" or "obj" or "nsubj")
                    pending.Push(child);
            }
        }

        return null;
    }

    /// <summary>True when the scope nominal's determiner is the indefinite article the language picks for it.</summary>
    private static bool HasIndefiniteDet(ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int scope)
    {
        // Compares the determiner with the article the language picks for the scope noun, using
        // ordinal comparison, so "a" does not match where "an" is expected. An empty article
        // always gives false.
        if (t.FirstChild(scope, "det") is not int det)
            return false;
        string article = lang.IndefiniteArticle(t.Surface(scope), isKnownWord);
        return article.Length > 0 && string.Equals(t.Surface(det), article, StringComparison.Ordinal);
    }

    // ---- Difference queries: difference between A and B ------------------

    private static QueryPlan? TryCompileDifference(
        ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int clauseRoot)
    {
        // With no difference nominals configured for the language, this matcher never fires.
        if (lang.DifferenceNominals.Count == 0)
            return null;

        // Find a difference nominal within the clause.
        for (int i = 1; i <= t.Count; i++)
        {
            // Every token under the clause is singularised and tested against
            // lang.DifferenceNominals; several difference nouns may be tried in token order.
            if (!UnderClause(t, i, clauseRoot))
                continue;
            string lemma = lang.SingularizeNoun(t.Surface(i), isKnownWord);
            if (!lang.DifferenceNominals.Contains(lemma))
                continue;

            // Look for nmod with case "between", which signals a binary difference query.
            foreach (int nmod in t.ChildrenWith(i, "nmod"))
            {
                // The nmod must carry a "between" case child, compared with plain equality.
                bool hasBetween = false;
                foreach (int caseChild in t.ChildrenWith(nmod, "case"))
                {
                    if (t.Surface(caseChild) == "between")
                    {
                        hasBetween = true;
                        break;
                    }
                }

                if (!hasBetween)
                    continue;

                // nmod[between] has entity as head child. If two entities are coordinated,
                // the conj attaches to the lead entity, not to nmod. Collect both sides:
                // nmod conjuncts first (if any), then any sibling conj of the nmod.
                List<int> entityNodes = new(t.Conjuncts(nmod));

                // The parser sometimes attaches the second entity as a conj of the difference
                // nominal or the clause root rather than as a conj of the nmod subtree.
                foreach (int conj in t.ChildrenWith(i, "conj"))
                    if (conj > nmod && !entityNodes.Contains(conj))
                        entityNodes.Add(conj);
                foreach (int conj in t.ChildrenWith(clauseRoot, "conj"))
                    if (conj > nmod && !entityNodes.Contains(conj))
                        entityNodes.Add(conj);

                // Only the first two collected nodes become the sides; any further entities are
                // ignored.
                if (entityNodes.Count >= 2)
                {
                    int leftNode = entityNodes[0];
                    int rightNode = entityNodes[1];
                    string leftKey = EntityKey(lang, isKnownWord, t, leftNode);
                    string rightKey = EntityKey(lang, isKnownWord, t, rightNode);
                    // The display uses FullEntityDisplay when the node has a non-empty determiner
                    // phrase, and falls back to the lookup key otherwise.
                    string leftDisplay = t.PhraseWithDeterminer(leftNode).Length > 0
                        ? FullEntityDisplay(lang, t, leftNode)
                        : leftKey;
                    string rightDisplay = t.PhraseWithDeterminer(rightNode).Length > 0
                        ? FullEntityDisplay(lang, t, rightNode)
                        : rightKey;
                    return new DifferencePlan(leftKey, rightKey, leftDisplay, rightDisplay);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Differ-from phrasing without the lexical head noun <c>difference</c>:
    /// "How does Germany differ from France?" — the predicate verb <c>differ</c> with a subject
    /// and its comparand as an oblique <c>from</c> / <c>than</c> argument.
    /// </summary>
    private static QueryPlan? TryCompileDifferFrom(
        ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int clauseRoot)
    {
        // Matches only the three surface forms listed, case-insensitively; lemmatisation is not
        // used here.
        string verb = t.Surface(clauseRoot);
        if (!string.Equals(verb, "differ", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(verb, "differs", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(verb, "differed", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (t.Upos(clauseRoot) is not ("VERB" or "AUX"))
            return null;

        if (t.FirstChild(clauseRoot, "nsubj") is not int subj)
            return null;

        // The comparand is the first obl, nmod or obj child whose case marker is "from" or "than".
        int? comparand = null;
        foreach ((int childIdx, string rel) in t.Children(clauseRoot))
        {
            if (rel is not ("obl" or "nmod" or "obj"))
                continue;
            if (t.FirstChild(childIdx, "case") is int caseNode
                && (string.Equals(t.Surface(caseNode), "from", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(t.Surface(caseNode), "than", StringComparison.OrdinalIgnoreCase)))
            {
                comparand = childIdx;
                break;
            }
        }

        if (comparand is not int otherIdx)
            return null;

        // Both sides go through NamedAgentKey, so multi-token proper names stay whole, and the
        // keys double as display labels. For example, "How does Germany differ from France?"
        // compares the keys of Germany and France.
        string leftKey = NamedAgentKey(lang, isKnownWord, t, subj);
        string rightKey = NamedAgentKey(lang, isKnownWord, t, otherIdx);
        if (leftKey.Length == 0 || rightKey.Length == 0)
            return null;

        return new DifferencePlan(leftKey, rightKey, leftKey, rightKey);
    }

    /// <summary>
    /// "How are A and B similar?" — a similarity word in the clause, compared over the first two
    /// distinct content nominals (subject and its conjuncts first).
    /// </summary>
    private static QueryPlan? TryCompileSimilarityDifference(
        ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int clauseRoot)
    {
        // Any of "similar", "alike" or "similarity" under the clause, compared case-insensitively,
        // triggers the matcher.
        bool hasSimilarity = false;
        for (int i = 1; i <= t.Count; i++)
        {
            if (!UnderClause(t, i, clauseRoot))
                continue;
            string surface = t.Surface(i);
            if (string.Equals(surface, "similar", StringComparison.OrdinalIgnoreCase)
                || string.Equals(surface, "alike", StringComparison.OrdinalIgnoreCase)
                || string.Equals(surface, "similarity", StringComparison.OrdinalIgnoreCase))
            {
                hasSimilarity = true;
                break;
            }
        }

        if (!hasSimilarity)
            return null;

        // Candidates are nouns and proper nouns under the clause, in token order. Tokens attached
        // as compound, flat, amod, det or case are skipped, along with function words and the
        // words "similar", "way" and "ways".
        List<int> candidates = [];
        for (int i = 1; i <= t.Count; i++)
        {
            if (!UnderClause(t, i, clauseRoot))
                continue;
            if (t.Upos(i) is not ("PROPN" or "NOUN"))
                continue;
            if (t.RelationOf(i) is "compound" or "flat" or "amod" or "det" or "case")
                continue;
            if (lang.Classify(t.Surface(i)).IsFunction())
                continue;
            string surface = t.Surface(i);
            if (string.Equals(surface, "similar", StringComparison.OrdinalIgnoreCase)
                || string.Equals(surface, "way", StringComparison.OrdinalIgnoreCase)
                || string.Equals(surface, "ways", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            candidates.Add(i);
        }

        // The subject goes to the front only when the scan did not already collect it; otherwise
        // it keeps its token-order place. Its conjuncts and any nominal conjuncts of the root are
        // appended after it.
        if (t.FirstChild(clauseRoot, "nsubj") is int subj)
        {
            if (!candidates.Contains(subj))
                candidates.Insert(0, subj);
            foreach (int conj in t.ChildrenWith(subj, "conj"))
            {
                if (!candidates.Contains(conj))
                    candidates.Add(conj);
            }
        }

        foreach (int conj in t.ChildrenWith(clauseRoot, "conj"))
        {
            if (IsNominal(t, conj) && !candidates.Contains(conj))
                candidates.Add(conj);
        }

        List<(string Key, string Display)> sides = [];
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        // Keys are stripped of similarity words and de-duplicated case-insensitively. The words
        // "site", "sites" and "heritage" are never a side. The loop stops at two sides. For
        // example, "How are Paris and Rome similar?" gives Paris and Rome.
        foreach (int idx in candidates)
        {
            string key = StripSimilarityWords(EntityKey(lang, isKnownWord, t, idx));
            if (key.Length == 0 || !seen.Add(key))
                continue;
            if (key is "site" or "sites" or "heritage")
                continue;

            string display = StripSimilarityWords(FullEntityDisplay(lang, t, idx));
            sides.Add((key, display.Length > 0 ? display : key));
            if (sides.Count >= 2)
                break;
        }

        // Fewer than two distinct sides means no comparison can be formed.
        if (sides.Count < 2)
            return null;

        return new DifferencePlan(sides[0].Key, sides[1].Key, sides[0].Display, sides[1].Display);
    }

    private static string StripSimilarityWords(string phrase)
    {
        // Drops "similar", "alike" and "same" and rejoins with single spaces; for example, "same
        // river" becomes "river".
        string[] words = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => !string.Equals(w, "similar", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(w, "alike", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(w, "same", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        return string.Join(' ', words);
    }

    /// <summary>
    /// Modal-hosted study/know-type verb over a nominal object ("Should I study religion?") —
    /// a describe of the object, not a project on it.
    /// </summary>
    private static QueryPlan? TryCompileOpinionTopicDescribe(
        ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int clauseRoot, string? leadingAux)
    {
        // Any interrogative "how" under the clause disqualifies the opinion reading.
        if (WhSurfaceUnder(lang, t, clauseRoot, "how") is not null)
            return null;

        // A modal host is found in three ways, tried in turn. The first is a modal leading
        // auxiliary. The second is an aux child that is modal or is "should" or "ought". The third
        // is a first token that is "should", "must" or modal.
        bool modalHost = leadingAux is not null && lang.IsModalAux(leadingAux);
        if (!modalHost)
        {
            foreach (int aux in t.ChildrenWith(clauseRoot, "aux"))
            {
                if (lang.IsModalAux(t.Surface(aux))
                    || string.Equals(t.Surface(aux), "should", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(t.Surface(aux), "ought", StringComparison.OrdinalIgnoreCase))
                {
                    modalHost = true;
                    break;
                }
            }
        }

        if (!modalHost && t.Count >= 1
            && (string.Equals(t.Surface(1), "should", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t.Surface(1), "must", StringComparison.OrdinalIgnoreCase)
                || lang.IsModalAux(t.Surface(1))))
        {
            modalHost = true;
        }

        if (!modalHost)
            return null;

        // After the host check, the root must be a verb from the study-type list, with a nominal
        // object that yields a non-empty entity key.
        if (t.Upos(clauseRoot) != "VERB")
            return null;
        if (!IsOpinionTopicVerb(lang, t.Surface(clauseRoot)))
            return null;
        if (t.FirstChild(clauseRoot, "obj") is not int topic || !IsNominal(t, topic))
            return null;
        if (EntityKey(lang, isKnownWord, t, topic).Length == 0)
            return null;

        return DescribeOf(lang, isKnownWord, t, topic);
    }

    private static bool IsOpinionTopicVerb(ILanguage lang, string verb)
    {
        // Checks the trimmed, lowercased surface against the fixed list, then the lemma. The lemma
        // comes from lang.LemmatizeVerb with every word treated as known, so "studied" can match
        // through the lemma.
        string v = verb.Trim().ToLowerInvariant();
        if (v.Length == 0)
            return false;
        if (v is "study" or "learn" or "teach" or "know" or "read" or "consider"
            or "understand" or "discuss" or "examine" or "review")
            return true;
        string lemma = lang.LemmatizeVerb(v, _ => true);
        return lemma is "study" or "learn" or "teach" or "know" or "read" or "consider"
            or "understand" or "discuss" or "examine" or "review";
    }

    private static QueryPlan? TryCompileLocationHolds(
        ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int clauseRoot, string leadingAux)
    {
        // As with part-of, a copula lead or a cop child on the root is accepted.
        if (!lang.IsCopulaForm(leadingAux) && t.FirstChild(clauseRoot, "cop") is null)
            return null;

        // The root nominal is the subject here, as in "Is Paris in France?" when the parser roots
        // the clause at Paris.
        if (!IsNominal(t, clauseRoot))
            return null;

        // Must not have a wh-token (that's a projection, not a holds claim).
        if (WhTokenUnder(lang, t, clauseRoot) is not null)
            return null;

        int? location = null;
        // nmod children are tried before obl children, and the first nominal with a spatial case
        // marker becomes the location.
        foreach (int child in t.ChildrenWith(clauseRoot, "nmod").Concat(t.ChildrenWith(clauseRoot, "obl")))
        {
            if (t.FirstChild(child, "case") is int caseNode
                && IsSpatialPrep(t.Surface(caseNode))
                && IsNominal(t, child))
            {
                location = child;
                break;
            }
        }

        if (location is not int locIdx)
            return null;

        // Both sides use EntityKey, so possessive endings are stripped and the last word is
        // singularised. For example, the Paris-in-France question gives HoldsPlan with key Paris,
        // key France, display Paris, and negation and plural flags.
        string subjKey = EntityKey(lang, isKnownWord, t, clauseRoot);
        string objKey = EntityKey(lang, isKnownWord, t, locIdx);
        if (subjKey.Length == 0 || objKey.Length == 0)
            return null;

        string subjDisplay = FullEntityDisplay(lang, t, clauseRoot);
        bool pluralCopula = lang.IsPluralCopula(leadingAux);
        bool negated = t.ChildrenWith(clauseRoot, "advmod")
            .Any(a => lang.NegationMarkers.Contains(t.Surface(a)));

        return new HoldsPlan(subjKey, objKey, subjDisplay, negated, pluralCopula);
    }

    /// <summary>
    /// A fixed English list compared case-insensitively, independent of the language object.
    /// </summary>
    private static bool IsSpatialPrep(string prep) =>
        prep.Equals("in", StringComparison.OrdinalIgnoreCase)
        || prep.Equals("at", StringComparison.OrdinalIgnoreCase)
        || prep.Equals("on", StringComparison.OrdinalIgnoreCase)
        || prep.Equals("near", StringComparison.OrdinalIgnoreCase)
        || prep.Equals("inside", StringComparison.OrdinalIgnoreCase)
        || prep.Equals("within", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the canonical key: apply <see cref="StripPossessiveSuffix"/> to the attributive
    /// head and singularise its last word, so <c>England's Ministry</c> keys as <c>England ministry</c>.
    /// </summary>
    private static string EntityKey(ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int idx)
    {
        // Uses the attributive head when there is one, and otherwise the plain phrase.
        string raw = t.AttributiveHead(idx);
        if (raw.Length == 0)
            raw = t.Phrase(idx);

        // The possessive ending is stripped from the whole string first and then again from the
        // last word before singularising. For example, "Plato's" becomes "Plato". An empty string
        // is returned unchanged.
        raw = StripPossessiveSuffix(raw);
        string[] words = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return raw;

        words[^1] = lang.SingularizeNoun(StripPossessiveSuffix(words[^1]), isKnownWord);
        return string.Join(' ', words);
    }

    /// <summary>Display label: determiner + attributive head.</summary>
    private static string FullEntityDisplay(ILanguage lang, DependencyTree t, int idx)
    {
        // Uses the same head choice as EntityKey, but keeps the surface form and adds the node's
        // own determiner when it has one.
        string head = t.AttributiveHead(idx);
        if (head.Length == 0)
            head = t.Phrase(idx);

        // Without a determiner child, a non-empty head is used as is; the determiner phrase is
        // used only when the head is empty.
        return t.FirstChild(idx, "det") is int d
            ? t.Surface(d) + " " + head
            : head.Length > 0 ? head : t.PhraseWithDeterminer(idx);
    }

    /// <summary>Removes English possessive surface forms: <c>'s</c> and <c>s'</c>.</summary>
    private static string StripPossessiveSuffix(string surface)
    {
        // Strings of length 2 or less are left alone. "Plato's" becomes "Plato", and "dogs'" loses
        // its last two characters to give "dog".
        if (surface.EndsWith("'s", StringComparison.OrdinalIgnoreCase) && surface.Length > 2)
            return surface[..^2];
        if (surface.EndsWith("s'", StringComparison.OrdinalIgnoreCase) && surface.Length > 2)
            return surface[..^2];
        return surface;
    }

    /// <summary>
    /// Resolves the agent name in a nominal subtree: collects PROPN tokens in order
    /// and returns their singularised concatenation, handling multi-word entity names
    /// like "Strange Duck". Falls back on <see cref="EntityKey"/> when no PROPN exists.
    /// </summary>
    private static string NamedAgentKey(
        ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int idx)
    {
        // Find the nominal subtree: the idx token itself plus compound/flat children.
        var propnTokens = new List<int>();
        // The first pass gathers PROPN tokens from the node itself, its compound children and
        // their flat children, and its own flat children.
        if (t.Upos(idx) == "PROPN")
            propnTokens.Add(idx);

        foreach (int child in t.ChildrenWith(idx, "compound"))
        {
            if (t.Upos(child) == "PROPN")
                propnTokens.Add(child);
            foreach (int flat in t.ChildrenWith(child, "flat"))
                if (t.Upos(flat) == "PROPN")
                    propnTokens.Add(flat);
        }

        foreach (int flat in t.ChildrenWith(idx, "flat"))
            if (t.Upos(flat) == "PROPN")
                propnTokens.Add(flat);

        // Also check nmod and other modifier children.
        if (propnTokens.Count == 0)
        {
            // Only if that found nothing does a second pass try compound, nmod and poss children
            // together with their flat and compound dependents.
            foreach ((int child, string rel) in t.Children(idx))
            {
                if (rel is "compound" or "nmod" or "poss")
                {
                    if (t.Upos(child) == "PROPN")
                        propnTokens.Add(child);
                    foreach (int flat in t.ChildrenWith(child, "flat"))
                        if (t.Upos(flat) == "PROPN")
                            propnTokens.Add(flat);
                    foreach (int grand in t.ChildrenWith(child, "compound"))
                        if (t.Upos(grand) == "PROPN")
                            propnTokens.Add(grand);
                }
            }
        }

        if (propnTokens.Count > 0)
        {
            // Sorting by token index restores surface order before joining. For example, tokens 3
            // and 2 join as "Strange Duck", and the joined name is singularised as a whole.
            propnTokens.Sort();
            var parts = propnTokens
                .Select(i => StripPossessiveSuffix(t.Surface(i)))
                .Where(s => s.Length > 0)
                .ToList();
            if (parts.Count > 0)
                return lang.SingularizeNoun(string.Join(' ', parts), isKnownWord);
        }

        // With no usable proper-noun parts, the key falls back to EntityKey.
        return EntityKey(lang, isKnownWord, t, idx);
    }

    // ---- Role-holder queries: who is the FN? -----------------------------

    /// <summary>
    /// "Who is the First Minister?" → ProjectPlan over the role phrase via identity.
    /// Pattern: clause root is a noun with cop + nsubj(who/what/which) and a non-indefinite determiner.
    /// </summary>
    private static QueryPlan? TryCompileRoleHolder(ILanguage lang, DependencyTree t, int clauseRoot)
    {
        // Requires a NOUN root with a cop child and a subject that the language treats as a person
        // interrogative, such as "who".
        if (t.Upos(clauseRoot) != "NOUN"
            || t.FirstChild(clauseRoot, "cop") is null
            || t.FirstChild(clauseRoot, "nsubj") is not int subj
            || !lang.IsPersonInterrogative(t.Surface(subj)))
        {
            return null;
        }

        // Require a determiner that is not an indefinite article: "the First Minister".
        // Indefinite articles ("a president") are Describe queries, not role-holder queries.
        if (t.FirstChild(clauseRoot, "det") is not int det
            || lang.IndefiniteArticleSurfaces.Any(a =>
                string.Equals(a.Trim(), t.Surface(det), StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        // Every child of the root must be det, cop, nsubj, punct, case or mark, with the subtype
        // ignored. An advmod passes only when IsTemporalDeixis accepts it. Any other child, such
        // as an nmod or amod, rejects the role reading.
        foreach ((int childIdx, string rel) in t.Children(clauseRoot))
        {
            string relBase = rel.Split(':')[0];
            bool allowed = relBase switch
            {
                "det" or "cop" or "nsubj" or "punct" or "case" or "mark" => true,
                "advmod" => lang.IsTemporalDeixis(t.Surface(childIdx)),
                _ => false,
            };
            if (!allowed)
                return null;
        }

        string phrase = t.Phrase(clauseRoot);
        // The key is the root phrase, unsingularised. The verb is the copula surface, falling back
        // to "is", and the display is the phrase with its determiner.
        return new ProjectPlan(
            phrase,
            ProjectDirection.Forward,
            t.FirstChild(clauseRoot, "cop") is int cop ? t.Surface(cop) : "is",
            ProjectVia.Identity,
            t.PhraseWithDeterminer(clauseRoot));
    }

    // ---- Describe queries: who/what is X? -------------------------------

    private static QueryPlan? TryCompileDescribe(
        ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int clauseRoot, string? leadingAux)
    {
        // Inverted-aux or copular leads own a different clause shape.
        if (leadingAux is not null && (lang.IsPolarYesNoAux(leadingAux) || lang.IsCopulaForm(leadingAux)))
            return null;

        // Narrow parses ("How many …", manner/quantity adverbials) are not bare attribute describes — they fall
        // through to rejection rather than a generic fact block with an unresolvable predicate slot.
        if (WhSurfaceUnder(lang, t, clauseRoot, "how") is not null)
            return null;

        // Naming imperatives other than "give" are left to the naming path, so "name …" never
        // becomes a describe.
        string verb = t.Surface(clauseRoot);
        if (IsPureNamingImperative(lang, verb))
            return null;

        // VERB + what + obj/obl with a preposition attaching the topic:
        //   "what can you tell me about the hearing"
        //   "what do you know about Iraq"
        //   "what does Iraq mean"
        // Parallel to the NOUN path below, feeds through DescribeOf.
        if (t.Upos(clauseRoot) == "VERB")
        {
            // Unambiguous write verbs are rejected before any topic search.
            if (lang.IsUnambiguousWriteVerb(verb))
                return null;
            // Children are scanned in order, and the first obl, nmod or obj that qualifies decides
            // the topic.
            foreach ((int oblIdx, string rel) in t.Children(clauseRoot))
            {
                if (rel is not ("obl" or "nmod" or "obj"))
                    continue;
                if (!IsNominal(t, oblIdx))
                    continue;
                // A direct topic oblique needs a topic preposition that also passes the discourse
                // check. For example, "what do you know about Iraq" describes Iraq.
                if (t.FirstChild(oblIdx, "case") is int prepNode
                    && IsTopicPrep(lang, t.Surface(prepNode))
                    && IsDiscourseTopicOblique(lang, t, clauseRoot, t.Surface(prepNode)))
                {
                    return DescribeOf(lang, isKnownWord, t, oblIdx);
                }

                // "give me a rundown of X": the topic hangs as an nmod under the request's object.
                if (rel == "obj" && IsSpeechOrTransferVerb(lang, verb)
                    && (!HasIndefiniteDet(lang, t, oblIdx) || IsDescribeMetaHead(t.Surface(oblIdx))))
                {
                    foreach (int nmod in t.ChildrenWith(oblIdx, "nmod"))
                    {
                        if (!IsNominal(t, nmod))
                            continue;
                        if (t.FirstChild(nmod, "case") is not int nmodCase)
                            continue;
                        string prep = t.Surface(nmodCase);
                        if (!IsTopicPrep(lang, prep))
                            continue;
                        if (!IsUnambiguousTopicPrep(prep) && !IsDescribeMetaHead(t.Surface(oblIdx)))
                            continue;
                        // When- and where-questions are not described through a nested topic.
                        if (WhSurfaceUnder(lang, t, clauseRoot, "when") is not null
                            || WhSurfaceUnder(lang, t, clauseRoot, "where") is not null)
                        {
                            continue;
                        }

                        return DescribeOf(lang, isKnownWord, t, nmod);
                    }
                }
            }

            // An xcomp verb's object is described when it is a proper noun, or when its original
            // surface starts with an uppercase letter even though the tagger marked it otherwise.
            if (t.FirstChild(clauseRoot, "xcomp") is int xc && t.Upos(xc) == "VERB")
            {
                if (t.FirstChild(xc, "obj") is int xcObj && IsNominal(t, xcObj) &&
                    (t.Upos(xcObj) == "PROPN" ||
                     (t.SurfaceOriginal(xcObj).Length > 0 && char.IsUpper(t.SurfaceOriginal(xcObj)[0]))))
                {
                    return DescribeOf(lang, isKnownWord, t, xcObj);
                }
            }
        }

        // Copular clause with proper-noun subject: "What is Iraq?", "Who is Idris?"
        if (t.Upos(clauseRoot) == "PROPN")
        {
            // A proper-noun root with a list, nmod, appos, flat or parataxis child is described as
            // the root entity. The inner NOUN test returns the same plan one step earlier.
            bool hasDescribeRelation = false;
            foreach ((int childIdx, string rel) in t.Children(clauseRoot))
            {
                if (rel is "list" or "nmod" or "appos" or "flat" or "parataxis")
                {
                    hasDescribeRelation = true;
                    if (t.Upos(childIdx) == "NOUN" && (t.FirstChild(childIdx, "det") is not null || HasWhDetUnder(lang, t, childIdx)))
                        return DescribeOf(lang, isKnownWord, t, clauseRoot);
                }
            }
            if (hasDescribeRelation)
                return DescribeOf(lang, isKnownWord, t, clauseRoot);
        }

        if (TryCompileWhereEntityDescribe(lang, isKnownWord, t, clauseRoot) is { } whereDesc)
            return whereDesc;

        // Covers parses rooted at the wh pronoun, e.g. "Who is Idris?" with root "who", a cop
        // child and a nominal subject; that subject is described.
        if (t.Upos(clauseRoot) == "PRON"
            && lang.IsPersonInterrogative(t.Surface(clauseRoot))
            && t.FirstChild(clauseRoot, "cop") is not null
            && t.FirstChild(clauseRoot, "nsubj") is int subjectIdx
            && IsNominal(t, subjectIdx) && t.Upos(subjectIdx) is "PROPN" or "NOUN")
        {
            return DescribeOf(lang, isKnownWord, t, subjectIdx);
        }

        return null;
    }

    /// <summary>
    /// Describe with a <c>where</c> wh-token in the clause and an entity nominal that is not itself
    /// wh-shaped: "Where is Hong Kong?" → describe of the entity. Birth/death cues anywhere in the
    /// sentence and bare wh entities are rejected. A one-word phrase is widened to its contiguous nominal span.
    /// </summary>
    private static QueryPlan? TryCompileWhereEntityDescribe(
        ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int clauseRoot)
    {
        // Requires an interrogative "where" under the clause.
        if (WhSurfaceUnder(lang, t, clauseRoot, "where") is null)
            return null;

        // Any birth or death cue anywhere in the sentence rejects the match, leaving "Where was X
        // born?" to TryCompileProject.
        for (int i = 1; i <= t.Count; i++)
        {
            string wordLower = t.Surface(i);
            if (lang.IsBirthEventCue(wordLower) || lang.IsDeathEventCue(wordLower))
                return null;
        }

        // The topic is the subject, or the nominal root itself when there is no subject. Wh-shaped
        // topics are rejected.
        int? describeTopic = t.FirstChild(clauseRoot, "nsubj");
        if (describeTopic is null && IsNominal(t, clauseRoot) && t.Upos(clauseRoot) is "PROPN" or "NOUN")
            describeTopic = clauseRoot;

        if (describeTopic is null || !IsNominal(t, describeTopic.Value) || IsWhWord(lang, t.Surface(describeTopic.Value)))
            return null;

        string phrase = t.Phrase(describeTopic.Value);
        // A one-word phrase is widened to its contiguous nominal span. When the span is longer,
        // its singularised form is the key and the span itself the display.
        if (phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length < 2)
        {
            string span = ContiguousNominalSpan(t, describeTopic.Value);
            if (span.Length > phrase.Length)
            {
                string spanKey = lang.SingularizeNoun(span, isKnownWord);
                if (spanKey.Length > 0)
                    return new DescribePlan(spanKey, span);
            }
        }

        return DescribeOf(lang, isKnownWord, t, describeTopic.Value);
    }

    private static string ContiguousNominalSpan(DependencyTree t, int head)
    {
        // Extends left while the previous token is not a DET or ADP and is a PROPN, NOUN or ADJ,
        // or else depends directly on the head. For example, tokens "the Hong Kong" headed at Kong
        // stop at "the" and start at Hong.
        int startPos = head;
        while (startPos > 1)
        {
            string u = t.Upos(startPos - 1);
            if (u is "DET" or "ADP")
                break;
            if (u is not ("PROPN" or "NOUN" or "ADJ") && t.HeadOf(startPos - 1) != head)
                break;
            startPos--;
        }

        int endPos = head;
        // Extends right only over consecutive tokens that depend directly on the head and are
        // PROPN, NOUN or ADJ; the first other token ends the span.
        for (int j = head + 1; j <= t.Count; j++)
        {
            if (t.HeadOf(j) != head || t.Upos(j) is not ("PROPN" or "NOUN" or "ADJ"))
                break;
            endPos = j;
        }

        var words = new List<string>(endPos - startPos + 1);
        for (int k = startPos; k <= endPos; k++)
        {
            if (t.Upos(k) != "DET")
                words.Add(t.Surface(k));
        }

        return string.Join(' ', words);
    }

    private static bool IsSpeechOrTransferVerb(ILanguage lang, string verb)
    {
        // A fixed English verb list compared case-insensitively; a null or empty verb gives false.
        if (string.IsNullOrEmpty(verb))
            return false;
        return verb.Equals("tell", StringComparison.OrdinalIgnoreCase)
            || verb.Equals("give", StringComparison.OrdinalIgnoreCase)
            || verb.Equals("show", StringComparison.OrdinalIgnoreCase)
            || verb.Equals("explain", StringComparison.OrdinalIgnoreCase)
            || verb.Equals("describe", StringComparison.OrdinalIgnoreCase)
            || verb.Equals("say", StringComparison.OrdinalIgnoreCase)
            || verb.Equals("get", StringComparison.OrdinalIgnoreCase)
            || verb.Equals("share", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Cursor-class imperatives (<c>name</c>, <c>call</c>, …) are taxonomy keys, not bare describe verbs.
    /// </summary>
    private static bool IsPureNamingImperative(ILanguage lang, string verb) =>
        lang.NamingImperatives.Any(imp =>
            string.Equals(imp, verb, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(imp, "give", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True when the dependent nominal opens with an indefinite article even if the parser
    /// attached the copula elsewhere (e.g. "What is a type of fish?" → <c>obj(fish)</c>, <c>cop(is)</c>).
    /// </summary>
    private static bool HasIndefiniteDet(ILanguage lang, DependencyTree t, int nounIdx)
    {
        // Unlike the four-argument overload, this accepts any determiner the language calls an
        // indefinite article, whatever noun follows it.
        if (t.FirstChild(nounIdx, "det") is not int det)
            return false;
        return lang.IsIndefiniteArticle(t.Surface(det));
    }

    private static DescribePlan DescribeOf(ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int topicIdx)
    {
        // The key is the singularised phrase. Proper nouns display their original-surface phrase
        // and other nouns their phrase with determiner, falling back to the phrase when that is
        // empty.
        string entityPhrase = t.Phrase(topicIdx);
        string headDisplay = t.Upos(topicIdx) == "PROPN"
            ? t.PhraseOriginal(topicIdx)
            : t.PhraseWithDeterminer(topicIdx);
        if (headDisplay.Length == 0)
            headDisplay = entityPhrase;
        return new DescribePlan(lang.SingularizeNoun(entityPhrase, isKnownWord), headDisplay);
    }

    /// <summary>Language topic preposition, or "about" / "on" / "of" / "regarding" / "concerning".</summary>
    private static bool IsTopicPrep(ILanguage lang, string surface)
    {
        // A null or empty surface is never a topic preposition. Otherwise the language list is
        // checked before the fixed English list.
        if (string.IsNullOrEmpty(surface))
            return false;
        if (lang.IsTopicPreposition(surface))
            return true;
        return surface.Equals("about", StringComparison.OrdinalIgnoreCase)
            || surface.Equals("on", StringComparison.OrdinalIgnoreCase)
            || surface.Equals("of", StringComparison.OrdinalIgnoreCase)
            || surface.Equals("regarding", StringComparison.OrdinalIgnoreCase)
            || surface.Equals("concerning", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only explicit aboutness markers ride along in speech/describe verbs; "of" is too often
    /// a transfer recipient ("tell us of the truth").
    /// </summary>
    private static bool IsDiscourseTopicOblique(ILanguage lang, DependencyTree t, int clauseRoot, string prepSurface)
    {
        // "about", "regarding", "concerning" and "re" always mark a topic. Other prepositions
        // count only under a speech or transfer verb.
        if (IsUnambiguousTopicPrep(prepSurface))
            return true;

        if (!IsSpeechOrTransferVerb(lang, t.Surface(clauseRoot)))
            return false;

        // When- or where-questions turn off the weaker prepositions, just as the object-nmod path
        // in TryCompileDescribe does.
        if (WhSurfaceUnder(lang, t, clauseRoot, "when") is not null
            || WhSurfaceUnder(lang, t, clauseRoot, "where") is not null)
        {
            return false;
        }

        // When the verb has both a subject and an object and neither is a wh word, the preposition
        // is read as a plain argument. For example, "you told the story of Rome" gives false,
        // while imperative "Tell me of Rome" has no subject and gives true.
        if (t.FirstChild(clauseRoot, "nsubj") is int subj && !IsWhWord(lang, t.Surface(subj))
            && t.FirstChild(clauseRoot, "obj") is int obj && !IsWhWord(lang, t.Surface(obj)))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// These four words always mark aboutness, compared case-insensitively.
    /// </summary>
    private static bool IsUnambiguousTopicPrep(string surface) =>
        surface.Equals("about", StringComparison.OrdinalIgnoreCase)
        || surface.Equals("regarding", StringComparison.OrdinalIgnoreCase)
        || surface.Equals("concerning", StringComparison.OrdinalIgnoreCase)
        || surface.Equals("re", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Describe-request heads ("rundown", "overview", …): on "give me a rundown of X" the topic is the
    /// nmod of this object, not the object itself.
    /// </summary>
    private static bool IsDescribeMetaHead(string surface)
    {
        // A fixed list compared case-insensitively; null or empty gives false.
        if (string.IsNullOrEmpty(surface))
            return false;
        return surface.Equals("rundown", StringComparison.OrdinalIgnoreCase)
            || surface.Equals("overview", StringComparison.OrdinalIgnoreCase)
            || surface.Equals("summary", StringComparison.OrdinalIgnoreCase)
            || surface.Equals("lowdown", StringComparison.OrdinalIgnoreCase)
            || surface.Equals("scoop", StringComparison.OrdinalIgnoreCase)
            || surface.Equals("gist", StringComparison.OrdinalIgnoreCase)
            || surface.Equals("briefing", StringComparison.OrdinalIgnoreCase)
            || surface.Equals("background", StringComparison.OrdinalIgnoreCase)
            || surface.Equals("update", StringComparison.OrdinalIgnoreCase)
            || surface.Equals("profile", StringComparison.OrdinalIgnoreCase)
            || surface.Equals("bio", StringComparison.OrdinalIgnoreCase)
            || surface.Equals("biography", StringComparison.OrdinalIgnoreCase)
            || surface.Equals("explanation", StringComparison.OrdinalIgnoreCase)
            || surface.Equals("description", StringComparison.OrdinalIgnoreCase)
            || surface.Equals("info", StringComparison.OrdinalIgnoreCase)
            || surface.Equals("information", StringComparison.OrdinalIgnoreCase)
            || surface.Equals("details", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Indexer / copular-predicate nominal that carries a wh word as its own dependent.</summary>
    private static bool HasWhDetUnder(ILanguage lang, DependencyTree t, int idx)
    {
        // True as soon as any det, nmod or compound child of the node is a wh word.
        foreach ((int childIdx, string rel) in t.Children(idx))
        {
            if (rel is "det" or "nmod" or "compound" && IsWhWord(lang, t.Surface(childIdx)))
                return true;
        }

        return false;
    }

    /// <summary>Subject/head noun or a preceding content amod noun claims kind membership ("a parrot is a bird").</summary>
    private static bool LooksLikeNounKindMembership(ILanguage lang, DependencyTree t, int clauseRoot)
    {
        // A NOUN or PROPN subject decides at once. Otherwise the first content NOUN or PROPN amod
        // placed before the root counts.
        if (t.FirstChild(clauseRoot, "nsubj") is int subj && t.Upos(subj) is "NOUN" or "PROPN")
            return true;
        foreach (int amod in t.ChildrenWith(clauseRoot, "amod"))
        {
            if (amod >= clauseRoot)
                continue;
            if (lang.Classify(t.Surface(amod)).IsFunction())
                continue;
            if (t.Upos(amod) is "NOUN" or "PROPN")
                return true;
        }
        return false;
    }

    // ---- Modal verb: "frogs must eat flies" ------------------------------

    private static QueryPlan? TryCompileModalVerbHolds(
        ILanguage lang,
        Func<string, bool> isKnownWord,
        DependencyTree t,
        int clauseRoot,
        string leadingAux)
    {
        // Leads with no modal force end the match immediately.
        if (lang.ModalForceOf(leadingAux) == ModalForce.None)
            return null;

        if (t.Upos(clauseRoot) != "VERB")
            return null;

        // Reject wh-clauses and object-bearing verbs — those are projections.
        if (WhTokenUnder(lang, t, clauseRoot) is not null)
            return null;

        if (t.FirstChild(clauseRoot, "obj") is not null)
            return null;

        if (t.FirstChild(clauseRoot, "nsubj") is not int subject
            || !IsNominal(t, subject))
        {
            return null;
        }

        // Check for "all" determiner on the subject for universal quantification.
        bool isUniversal = t.FirstChild(subject, "det") is int detIdx
            && lang.IsUniversalQuantifier(t.Surface(detIdx));

        ModalForce force = lang.ModalForceOf(leadingAux);
        if (force == ModalForce.None)
            return null;

        string subjSingular = lang.SingularizeNoun(t.Phrase(subject), isKnownWord);
        if (subjSingular.Length == 0)
            return null;

        // The predicate is the lowercased verb surface, not a lemma.
        string predicate = t.Surface(clauseRoot).ToLowerInvariant();
        string actorDisplay = t.PhraseWithDeterminer(subject);
        // quantified is also set when the lead counts as a plural copula.
        bool quantified = lang.IsPluralCopula(leadingAux) || isUniversal
            || (t.FirstChild(subject, "det") is int d2 && lang.IsUniversalQuantifier(t.Surface(d2)));

        return new ModalHoldsPlan(subjSingular, predicate, force, actorDisplay, quantified);
    }

    /// <summary>
    /// Copular kind claim without a wh token: <c>Is a parrot a bird?</c>, <c>Is France a country?</c>.
    /// The subject comes from the nominal <c>nsubj</c> (plus trailing amods), an <c>nmod</c> with a
    /// determiner, a preceding content amod, the determiner's modifiers, a content dependent before the
    /// determiner, or a determined object-like dependent; the result is <c>KIND holds of SUBJ</c>.
    /// </summary>
    private static QueryPlan? TryCompileKindHolds(
        ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int clauseRoot, string leadingAux)
    {
        // The root must be a nominal with no wh token under the clause, so "What is a bird?" is
        // left to other paths.
        bool controlled = IsNominal(t, clauseRoot) && WhTokenUnder(lang, t, clauseRoot) is null;
        if (!controlled)
            return null;
        if (!lang.IsCopulaForm(leadingAux) && t.FirstChild(clauseRoot, "cop") is null)
            return null;

        // Modal leads are excluded here because they belong to the modal holds path.
        if (lang.ModalForceOf(leadingAux) != ModalForce.None)
            return null;

        string? subject = null;
        string? subjectDisplay = null;
        string? kind = null;

        // With a nominal subject, the subject phrase is extended by any amods that follow the
        // subject, and the root surface is the kind. For example, "Is a parrot a bird?" gives
        // subject parrot and kind bird.
        if (t.FirstChild(clauseRoot, "nsubj") is int nsubjIdx && IsNominal(t, nsubjIdx))
        {
            subject = t.Phrase(nsubjIdx);
            subjectDisplay = t.PhraseWithDeterminer(nsubjIdx);
            foreach (int amod in t.ChildrenWith(nsubjIdx, "amod"))
            {
                if (amod <= nsubjIdx)
                    continue;
                subject = subject + " " + t.Phrase(amod);
                subjectDisplay = subjectDisplay + " " + t.Phrase(amod);
            }
            kind = t.Surface(clauseRoot);
        }

        // With no subject but a determined nominal nmod, the roles swap: the root phrase is the
        // subject and the nmod surface is the kind.
        if (subject is null && t.FirstChild(clauseRoot, "nmod") is int nmodIdx && IsNominal(t, nmodIdx)
            && t.FirstChild(nmodIdx, "det") is not null)
        {
            subject = t.Phrase(clauseRoot);
            subjectDisplay = t.PhraseWithDeterminer(clauseRoot);
            kind = t.Surface(nmodIdx);
        }

        if (subject is null)
        {
            // The next fallback takes the first content amod placed before the root as the
            // subject, with the root as kind.
            foreach (int amod in t.ChildrenWith(clauseRoot, "amod"))
            {
                if (amod >= clauseRoot || lang.Classify(t.Surface(amod)).IsFunction())
                    continue;
                subject = t.Phrase(amod);
                subjectDisplay = t.PhraseWithDeterminer(amod);
                kind = t.Surface(clauseRoot);
                break;
            }
        }

        if (subject is null)
        {
            // If the root has a determiner, content modifiers hung under that determiner come
            // next. After them comes any content, non-interrogative dependent of the root placed
            // before the determiner.
            if (t.FirstChild(clauseRoot, "det") is int headDet)
            {
                // Modifiers the parser hung under the determiner.
                foreach ((int prenom, string prenomRel) in t.Children(headDet))
                {
                    if (prenomRel is not ("reparandum" or "nmod" or "compound" or "flat"))
                        continue;
                    if (lang.Classify(t.Surface(prenom)).IsFunction())
                        continue;
                    subject = t.Phrase(prenom);
                    subjectDisplay = t.PhraseWithDeterminer(prenom);
                    kind = t.Surface(clauseRoot);
                    break;
                }
                if (subject is null)
                {
                    // A content dependent of the root placed before the determiner.
                    foreach ((int preIdx, string preRel) in t.Children(clauseRoot))
                    {
                        if (preIdx >= headDet)
                            continue;
                        if (preRel is "cop" or "aux" or "punct")
                            continue;
                        if (lang.Classify(t.Surface(preIdx)).IsFunction())
                            continue;
                        if (lang.IsInterrogativePron(t.Surface(preIdx)))
                            continue;
                        subject = t.Phrase(preIdx);
                        subjectDisplay = t.PhraseWithDeterminer(preIdx);
                        kind = t.Surface(clauseRoot);
                        break;
                    }
                }
            }
        }

        if (subject is null)
        {
            // The last resort is a determined nominal obj, nmod, xcomp or appos child. It becomes
            // the kind, and the root becomes the subject.
            foreach ((int objIdx, string objRel) in t.Children(clauseRoot))
            {
                if (objRel is not ("obj" or "nmod" or "xcomp" or "appos"))
                    continue;
                if (!IsNominal(t, objIdx))
                    continue;
                if (t.FirstChild(objIdx, "det") is null)
                    continue;
                if (lang.Classify(t.Surface(objIdx)).IsFunction())
                    continue;
                subject = t.Phrase(clauseRoot);
                subjectDisplay = t.PhraseWithDeterminer(clauseRoot);
                if (subjectDisplay.Length == 0) subjectDisplay = subject;
                kind = t.Surface(objIdx);
                break;
            }
        }

        if (subject is null || subjectDisplay is null || kind is null)
            return null;

        // A kind that the language classifies as a function word is rejected, as are empty
        // singularised sides.
        if (lang.Classify(kind).IsFunction())
            return null;

        string subjSingular = lang.SingularizeNoun(subject, isKnownWord);
        string kindSingular = lang.SingularizeNoun(kind, isKnownWord);
        if (subjSingular.Length == 0 || kindSingular.Length == 0)
            return null;

        // The quantified flag comes only from a plural copula lead, and negation comes from advmod
        // children of the root.
        bool quantified = lang.IsPluralCopula(leadingAux);
        bool negated = t.ChildrenWith(clauseRoot, "advmod")
            .Any(a => lang.NegationMarkers.Contains(t.Surface(a)));

        return new HoldsPlan(subjSingular, kindSingular, subjectDisplay, negated, quantified);
    }

    /// <summary>
    /// Locates the comparative complement (<c>than_obj</c>) hung off the obl-case "than"
    /// on the given clause root. Returns null when no such complement exists.
    /// </summary>
    private static int? ThanComplement(ILanguage lang, DependencyTree t, int clauseRoot)
    {
        // Returns the first obl child of the root that has a case child the language treats as a
        // comparative particle.
        foreach (int oblIdx in t.ChildrenWith(clauseRoot, "obl"))
        {
            foreach (int caseIdx in t.ChildrenWith(oblIdx, "case"))
            {
                if (lang.IsComparativeParticle(t.Surface(caseIdx)))
                    return oblIdx;
            }
        }

        return null;
    }

    /// <summary>
    /// Renders a "than X" nominal as <c>[poss + ] X-phrase</c>. Captures the optional
    /// possessor held as a preceding nmod child.
    /// </summary>
    private static string ThanObjectDisplay(ILanguage lang, DependencyTree t, int thanObj)
    {
        // Start with the complement's own phrase.
        string phrase = t.PhraseWithDeterminer(thanObj);
        // Prepend any possessive nmod child (e.g. "Alice's" → "Alice's risk").
        foreach (int childIdx in t.ChildrenWith(thanObj, "nmod"))
        {
            // Only the first nmod placed before the noun and classified as OpClass.Poss is
            // prefixed; later ones are ignored.
            if (childIdx < thanObj && lang.Classify(t.Surface(childIdx)) == OpClass.Poss)
                return t.Surface(childIdx) + " " + phrase;
        }

        return phrase;
    }

    // ---- Age-at-death compiler: "How old was Plato at death?" ----------

    /// <summary>
    /// Age questions: an age adjective with a <c>how</c> advmod over a nominal subject.
    /// A death-cue <c>acl</c> verb on the subject or the clause root yields death time minus birth time;
    /// otherwise a non-past copula/aux ("How old is X?") yields the current time minus birth time.
    /// Both results render in the range 0–150.
    /// </summary>
    private static QueryPlan? TryCompileAgeAtDeath(ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int clauseRoot)
    {
        // Without a birth cue word the birth time cannot be looked up, so no age plan is built.
        if (lang.BirthEventCue.Length == 0)
            return null;

        // 1. Locate the subject and the interrogative age adjective.
        // Accepts two parser shapes:
        //   (a) clauseRoot = age adjective, nsubj = subject, advmod how on the adjective
        //   (b) clauseRoot = subject, nsubj/csubj = age adjective with advmod how
        string? subject = null;
        string? subjectKey = null;
        int subjectIdx = -1;
        // When the root is nominal, the subject is the root itself. This needs an nsubj or csubj
        // child that is an age adjective carrying a "how" advmod.
        if (IsNominal(t, clauseRoot))
        {
            // Case (b): clauseRoot is the subject, find age adjective as nsubj child.
            foreach ((int candidateIdx, string rel) in t.Children(clauseRoot))
            {
                if (rel is not ("nsubj" or "csubj"))
                    continue;
                if (!lang.IsAgeAdjective(t.Surface(candidateIdx)))
                    continue;
                bool hasHowAdvmod = t.ChildrenWith(candidateIdx, "advmod").Any(a => IsHowWord(lang, t.Surface(a)));
                if (!hasHowAdvmod)
                    continue;
                subject = t.PhraseWithDeterminer(clauseRoot);
                subjectKey = lang.SingularizeNoun(t.Phrase(clauseRoot), isKnownWord);
                subjectIdx = clauseRoot;
                break;
            }
        }
        else if (lang.IsAgeAdjective(t.Surface(clauseRoot)))
        {
            // Case (a): clauseRoot is the age adjective, subject is nsubj child.
            bool clauseHasHowAdvmod = t.ChildrenWith(clauseRoot, "advmod").Any(a => IsHowWord(lang, t.Surface(a)));
            if (!clauseHasHowAdvmod)
                return null;
            if (t.FirstChild(clauseRoot, "nsubj") is not int candidate || !IsNominal(t, candidate))
                return null;
            subject = t.PhraseWithDeterminer(candidate);
            subjectKey = lang.SingularizeNoun(t.Phrase(candidate), isKnownWord);
            subjectIdx = candidate;
        }

        // Neither parser shape matched, so this is not an age question.
        if (subjectKey is null || subject is null || subjectIdx < 0)
            return null;

        // 2. Look for a death-cue acl verb on the subject or the clause root.
        foreach (int container in System.Linq.Enumerable.Distinct(new[] { subjectIdx, clauseRoot }))
        {
            foreach ((int childIdx, string rel) in t.Children(container))
            {
                // The first acl child that is a VERB and a death cue, checked on the subject and
                // then on the root, picks the death-time reading.
                if (rel != "acl" || t.Upos(childIdx) != "VERB" || !lang.IsDeathEventCue(t.Surface(childIdx)))
                    continue;
                string deathVerb = t.Surface(childIdx);
                // Left is the death-verb time and right is the birth time; Subtract gives the age
                // at death, rendered in the range 0 to 150.
                QueryPlan left = new ProjectPlan(subjectKey, ProjectDirection.Forward, deathVerb, ProjectVia.CuedTime, subject);
                QueryPlan right = new ProjectPlan(subjectKey, ProjectDirection.Forward, lang.BirthEventCue, ProjectVia.CuedTime, subject);
                return new ArithmeticPlan(left, right, ArithmeticOp.Subtract, subject, subjectKey, (0, 150));
            }
        }

        // 3. No death cue: a present copula/aux ("is") asks for the current age; a past one ("was") does not.
        bool isCopula = false;
        bool isAspectualPast = false;
        // Collects copula-form cop and aux children of the subject and the root; "was" or "were"
        // marks past, and any other copula form marks present.
        foreach (int searchRoot in System.Linq.Enumerable.Distinct(new[] { subjectIdx, clauseRoot }))
        {
            foreach (int childIdx in t.ChildrenWith(searchRoot, "cop")
                       .Concat(t.ChildrenWith(searchRoot, "aux")))
            {
                string surface = t.Surface(childIdx);
                if (!lang.IsCopulaForm(surface))
                    continue;
                if (string.Equals(surface, "was", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(surface, "were", StringComparison.OrdinalIgnoreCase))
                    isAspectualPast = true;
                else
                    isCopula = true;
            }
        }

        // Only a present copula with no past one gives the current age, as now minus birth. "How
        // old is X?" succeeds, while "How old was X?" without a death cue gives null.
        if (isCopula && !isAspectualPast)
        {
            return new ArithmeticPlan(
                new EnvironmentPlan(EnvironmentInput.RecentHistory),
                new ProjectPlan(subjectKey, ProjectDirection.Forward, lang.BirthEventCue, ProjectVia.CuedTime, subject),
                ArithmeticOp.Subtract,
                subject,
                subjectKey,
                (0, 150));
        }

        return null;
    }

    /// <summary>
    /// Matches only "how", case-insensitively.
    /// </summary>
    private static bool IsHowWord(ILanguage lang, string surface) =>
        string.Equals(surface, "how", StringComparison.OrdinalIgnoreCase);

    // ---- Project queries: who/what/where did X? -----------------------

    /// <summary>
    /// Verb clauses with an interrogative: birth/death verbs with <c>when</c>/<c>where</c>, <c>when did X V?</c>,
    /// <c>who V-ed Y?</c> (Reverse over the object) and <c>what did X V?</c> (Forward from the agent; possession
    /// verbs project parts).
    /// </summary>
    private static QueryPlan? TryCompileProject(
        ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int clauseRoot)
    {
        // AUX roots count only as a possession verb with a subject ("Who has X?").
        string clauseUpos = t.Upos(clauseRoot);
        // Verb roots qualify, and so do AUX roots that are possession verbs with a subject ("Who
        // has X?").
        if (clauseUpos != "VERB"
            && !(clauseUpos == "AUX" && lang.IsPossessionVerb(t.Surface(clauseRoot))
                 && t.FirstChild(clauseRoot, "nsubj") is not null))
            return null;

        string verbPhrase = t.Surface(clauseRoot);

        if (lang.IsLinkingCopula(verbPhrase))
            return null;

        // Both "where" and "when" are looked up once and reused by the event branches below.
        int? whAdv = WhSurfaceUnder(lang, t, clauseRoot, "where");
        int? whWhen = WhSurfaceUnder(lang, t, clauseRoot, "when");

        // "When/where was X born?", "When did X die?" — time and/or place of the event for the subject.
        if (lang.IsBirthEventCue(verbPhrase) || lang.IsDeathEventCue(verbPhrase))
        {
            if (t.FirstChild(clauseRoot, "nsubj") is int deathEventSubj && IsNominal(t, deathEventSubj))
            {
                string deathEventLookupKey = lang.SingularizeNoun(t.Phrase(deathEventSubj), isKnownWord);
                string deathEventActorDisplay = t.PhraseWithDeterminer(deathEventSubj);
                if (whWhen is not null && whAdv is not null)
                {
                    QueryPlan deathEventWhenBranch = new ProjectPlan(deathEventLookupKey, ProjectDirection.Forward, verbPhrase, ProjectVia.CuedTime, deathEventActorDisplay);
                    QueryPlan deathEventWhereBranch = new ProjectPlan(deathEventLookupKey, ProjectDirection.Forward, verbPhrase, ProjectVia.CuedLocation, deathEventActorDisplay);
                    return new ConjoinPlan(new[] { deathEventWhenBranch, deathEventWhereBranch });
                }
                if (whAdv is not null)
                    return new ProjectPlan(deathEventLookupKey, ProjectDirection.Forward, verbPhrase, ProjectVia.CuedLocation, deathEventActorDisplay);
                if (whWhen is not null)
                    return new ProjectPlan(deathEventLookupKey, ProjectDirection.Forward, verbPhrase, ProjectVia.CuedTime, deathEventActorDisplay);
            }
        }

        // A generic "when" question projects the verb's cued time for a non-wh nominal subject.
        // The key is the subject's noun phrase, and the display is that phrase unless the
        // determiner phrase is longer.
        if (whWhen is not null && t.FirstChild(clauseRoot, "nsubj") is int whenActorNode
            && IsNominal(t, whenActorNode) && !IsWhWord(lang, t.Surface(whenActorNode)))
        {
            string whenEventLookupKey = t.NounPhrase(whenActorNode);
            if (whenEventLookupKey.Length == 0)
                whenEventLookupKey = t.Phrase(whenActorNode);
            string whenEventActorDisplay = t.PhraseWithDeterminer(whenActorNode);
            if (whenEventActorDisplay.Length < whenEventLookupKey.Length)
                whenEventActorDisplay = whenEventLookupKey;
            return new ProjectPlan(
                lang.SingularizeNoun(whenEventLookupKey, isKnownWord), ProjectDirection.Forward,
                verbPhrase, ProjectVia.CuedTime, whenEventActorDisplay);
        }

        // A "who" subject with a nominal object projects in reverse over the unsingularised object
        // phrase. For example, "Who wrote Hamlet?" gives key Hamlet, verb "wrote", Reverse and
        // ActionVerb.
        if (t.FirstChild(clauseRoot, "nsubj") is int exonym)
        {
            if (string.Equals(t.Surface(exonym), "who", StringComparison.OrdinalIgnoreCase))
            {
                if (t.FirstChild(clauseRoot, "obj") is int tclass && IsNominal(t, tclass))
                    return new ProjectPlan(t.Phrase(tclass), ProjectDirection.Reverse, verbPhrase, ProjectVia.ActionVerb, t.PhraseWithDeterminer(tclass));
            }
        }

        // A "what" question with a nominal subject other than the what token projects forward from
        // the subject.
        if (WhSurfaceUnder(lang, t, clauseRoot, "what") is { } whatTokenIdx
            && t.FirstChild(clauseRoot, "nsubj") is int subj && IsNominal(t, subj))
        {
            if (subj != whatTokenIdx)
            {
                int iProject = subj;
                // A wh-determined subject ("which nation") is swapped for another agent nominal in
                // the clause, and the plan is abandoned if none exists.
                if (IsWhRestrictedNominal(lang, t, subj))
                {
                    if (FindProjectAgentNominal(lang, t, clauseRoot, subj) is not int resolvedAgent)
                        return null;
                    iProject = resolvedAgent;
                }

                // Possession verbs project parts with the fixed verb "has"; other verbs project
                // the action itself. For example, "What did Tolkien write?" gives the Tolkien key
                // with verb "write".
                ProjectVia kindOfProjection = lang.IsPossessionVerb(verbPhrase) ? ProjectVia.HasPart : ProjectVia.ActionVerb;
                string projectionVerb = kindOfProjection == ProjectVia.HasPart ? "has" : verbPhrase;
                string projectionLookupKey = EntityKey(lang, isKnownWord, t, iProject);
                string projectionActorDisplay = FullEntityDisplay(lang, t, iProject);
                return new ProjectPlan(projectionLookupKey, ProjectDirection.Forward, projectionVerb, kindOfProjection, projectionActorDisplay);
            }
        }

        return null;
    }

    /// <summary>
    /// True when the nominal carries a wh determiner (e.g. "which nation"), so it is not itself the
    /// projection agent.
    /// </summary>
    private static bool IsWhRestrictedNominal(ILanguage lang, DependencyTree t, int nominal)
    {
        // Only a det child is checked; wh words attached by other relations do not restrict the
        // nominal.
        if (t.FirstChild(nominal, "det") is not int detIdx)
            return false;
        return IsWhWord(lang, t.Surface(detIdx));
    }

    /// <summary>
    /// Pick the real agent NP for a project clause whose core nsubj is a wh-modified head noun: the first
    /// PROPN in the clause outside wh-shaped nominals, else the first other nominal.
    /// </summary>
    private static int? FindProjectAgentNominal(ILanguage lang, DependencyTree t, int clauseRoot, int whatNp)
    {
        // Scans tokens in order, skipping the excluded nominal, tokens outside the clause,
        // non-nominals, wh words and wh-restricted nominals. The first survivor is kept, and only
        // a proper noun can replace a non-proper first pick, so the first PROPN wins.
        int? found = null;
        bool foundPropn = false;
        for (int j = 1; j <= t.Count; j++)
        {
            if (j == whatNp || !UnderClause(t, j, clauseRoot) || !IsNominal(t, j) || IsWhWord(lang, t.Surface(j))
                || IsWhRestrictedNominal(lang, t, j))
            {
                continue;
            }

            bool isPropn = t.Upos(j) == "PROPN";
            if (found is null || (isPropn && !foundPropn))
            {
                found = j;
                foundPropn = isPropn;
            }
        }

        return found;
    }

    // ---- Value compiler: "What is the height of X?" ----

    /// <summary>
    /// Copular nominal root whose nsubj is a bare NOUN with a wh determiner and no case on the root:
    /// "What height is the tower?" → Project(root, Forward, attribute noun, AttributeValue).
    /// </summary>
    private static QueryPlan? TryCompileValue(
        ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int clauseRoot)
    {
        // Needs a nominal root with a cop child and a NOUN subject determined by a wh word. The
        // subject must have no compound or amod modifiers, and the root must have no case marker.
        if (!IsNominal(t, clauseRoot))
            return null;

        if (t.FirstChild(clauseRoot, "cop") is null)
            return null;

        if (t.FirstChild(clauseRoot, "nsubj") is not int head || t.Upos(head) != "NOUN")
            return null;

        if (t.FirstChild(head, "det") is not int det || !IsWhWord(lang, t.Surface(det)))
            return null;

        if (t.ChildrenWith(head, "compound").Any() || t.ChildrenWith(head, "amod").Any())
            return null;

        if (t.FirstChild(clauseRoot, "case") is not null)
            return null;

        // For example, "What height is the tower?" gives key tower, the attribute singularised
        // from "height", AttributeValue, and the display "the tower".
        return new ProjectPlan(lang.SingularizeNoun(t.Phrase(clauseRoot), isKnownWord), ProjectDirection.Forward, lang.SingularizeNoun(t.Surface(head), isKnownWord), ProjectVia.AttributeValue, t.PhraseWithDeterminer(clauseRoot));
    }

    // ---- Action holds: Did NP1 VERB NP2? -----------------------------

    /// <summary>
    /// Polar verb lead with a subject and a nominal obj (conjoined subjects are joined with "and").
    /// </summary>
    private static QueryPlan? TryCompileActionHolds(
        ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int clauseRoot, string leadingAux)
    {
        // Only polar leads qualify, and the root must be a verb other than a possession, copula or
        // linking verb.
        if (!lang.IsPolarYesNoAux(leadingAux))
            return null;

        if (lang.IsCopulaForm(leadingAux) && t.Upos(clauseRoot) != "VERB")
            return null;

        if (t.Upos(clauseRoot) != "VERB")
            return null;

        if (lang.IsPossessionVerb(t.Surface(clauseRoot)))
            return null;

        if (lang.IsCopulaForm(t.Surface(clauseRoot)) || lang.IsLinkingCopula(t.Surface(clauseRoot)))
            return null;

        // The clause needs a subject and a nominal object; the subject's category is checked only
        // after conjuncts are joined.
        if (t.FirstChild(clauseRoot, "nsubj") is not int subj
            || t.FirstChild(clauseRoot, "obj") is not int obj || !IsNominal(t, obj))
            return null;

        string subjPhrase = t.Phrase(subj);
        string subjDisplay = t.PhraseWithDeterminer(subj);

        // Each non-function conjunct of the subject is appended with " and ". For example, "Did
        // Alice and Bob sign the treaty?" gives the subject phrase "Alice and Bob", which is then
        // singularised as a whole.
        foreach (int conjIdx in t.ChildrenWith(subj, "conj"))
        {
            if (lang.Classify(t.Surface(conjIdx)).IsFunction())
                continue;
            string conjPhrase = t.Phrase(conjIdx);
            if (conjPhrase.Length == 0)
                conjPhrase = t.Surface(conjIdx);
            subjPhrase = subjPhrase + " and " + conjPhrase;
            subjDisplay = subjDisplay + " and " + conjPhrase;
        }

        if (subjPhrase.Length == 0)
            return null;

        // The subject may be a NOUN, PROPN or VERB; other categories reject the match.
        if (!IsNominal(t, subj) && t.Upos(subj) is not ("NOUN" or "PROPN" or "VERB"))
            return null;

        string subjSingular = lang.SingularizeNoun(subjPhrase, isKnownWord);
        string objSingular = lang.SingularizeNoun(t.Phrase(obj), isKnownWord);
        if (subjSingular.Length == 0 || objSingular.Length == 0)
            return null;

        // The plural flag here is set by plural copulas and by both "do" and "does".
        bool pluralCopula = lang.IsPluralCopula(leadingAux)
            || string.Equals(leadingAux, "do", StringComparison.OrdinalIgnoreCase)
            || string.Equals(leadingAux, "does", StringComparison.OrdinalIgnoreCase);
        bool negated = t.ChildrenWith(clauseRoot, "advmod")
            .Any(a => lang.NegationMarkers.Contains(t.Surface(a)));

        return new HoldsPlan(subjSingular, objSingular, subjDisplay, negated, pluralCopula);
    }

    // ---- Nearest: "What X is closest to distance N from Y?" ---------------

    private static int? WhSurfaceUnder(ILanguage lang, DependencyTree t, int clauseRoot, string surface)
    {
        // Returns the first token with the given surface, compared case-insensitively, that the
        // language calls interrogative and that lies under the clause. A word the language does
        // not treat as interrogative never matches.
        for (int i = 1; i <= t.Count; i++)
        {
            if (!string.Equals(t.Surface(i), surface, StringComparison.OrdinalIgnoreCase))
                continue;
            if (!IsWhWord(lang, t.Surface(i)) || !UnderClause(t, i, clauseRoot))
                continue;
            return i;
        }

        return null;
    }

    private static QueryPlan? TryCompileNearest(
        ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int clauseRoot)
    {
        // Needs a verb root with a nominal subject, a wh token under the clause, and an object.
        if (t.Upos(clauseRoot) != "VERB")
            return null;

        if (t.FirstChild(clauseRoot, "nsubj") is not int subject || !IsNominal(t, subject))
            return null;

        // Needs a wh token in the clause and a superlative object.
        if (WhTokenUnder(lang, t, clauseRoot) is null)
            return null;

        if (t.FirstChild(clauseRoot, "obj") is not int obj)
            return null;

        // Case 1: obj is the superlative adjective itself → obl is direct child.
        // Case 2: obj is a head noun with amod=superlative → obl is child of amod.
        foreach (int superlat in t.ChildrenWith(obj, "amod").Append(obj))
        {
            if (!lang.IsSuperlative(t.Surface(superlat), isKnownWord))
                continue;

            int? obl = t.FirstChild(superlat, "obl") ?? t.FirstChild(superlat, "nmod");
            if (obl is null)
                continue;
            if (t.FirstChild(obl.Value, "case") is null)
                continue;

            // The number is parsed with the invariant culture and float styles, so "2.5" gives 2.5
            // and exponent forms such as "1e3" give 1000; non-numeric arguments skip the
            // candidate.
            if (!double.TryParse(t.Surface(obl.Value), NumberStyles.Float, CultureInfo.InvariantCulture, out double target))
                continue;

            // The property is the object's modified head minus the superlative word, and an empty
            // property skips the candidate.
            string propName = PropertyPhrase(t, obj, superlat);
            if (propName.Length == 0)
                continue;

            SetExpr set = new OfTypeSet(lang.SingularizeNoun(t.Phrase(subject), isKnownWord));
            return new NearestPlan(set, propName, target);
        }

        return null;
    }

    private static string PropertyPhrase(DependencyTree t, int obj, int proximityAmod)
    {
        // Removes every word that equals the superlative surface exactly and ordinally. For
        // example, "closest mass" minus "closest" gives "mass".
        string proximity = t.Surface(proximityAmod);
        IEnumerable<string> words = t.ModifiedHead(obj).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => !string.Equals(w, proximity, StringComparison.Ordinal));
        return string.Join(' ', words);
    }

    // ---- Extract the asked-for nominal -------------------------------

    private static int? AskedNominal(ILanguage lang, DependencyTree t, int clauseRoot, out int? filterFromRoot)
    {
        // filterFromRoot is set only by the case-marked nominal branch below.
        filterFromRoot = null;

        // Naming imperatives ("name a star"): the nominal object is the open variable.
        string rawPos = t.Surface(clauseRoot);
        // A naming-imperative root asks for its nominal object, or for nothing if the object is
        // missing or not nominal.
        if (t.Upos(clauseRoot) == "VERB" && lang.NamingImperatives.Contains(rawPos, StringComparer.OrdinalIgnoreCase))
        {
            if (t.FirstChild(clauseRoot, "obj") is not int z || !IsNominal(t, z))
                return null;
            return z;
        }

        // Adjective root ("What is the largest city?"): nominal nsubj under a clause with a wh token.
        if (t.Upos(clauseRoot) == "ADJ")
        {
            if (t.FirstChild(clauseRoot, "nsubj") is not int subj || !IsNominal(t, subj))
                return null;
            if (WhTokenUnder(lang, t, clauseRoot) is null)
                return null;
            return subj;
        }

        // Overt wh-pron in clauseRoot position with a copula: "What is water?", "What are cats?".
        if (t.Upos(clauseRoot) == "PRON" && IsWhWord(lang, t.Surface(clauseRoot)))
        {
            if (t.FirstChild(clauseRoot, "cop") is not null)
            {
                if (t.FirstChild(clauseRoot, "nsubj") is not int loosePron || !IsNominal(t, loosePron))
                    return null;
                return loosePron;
            }
        }

        // Nominal root: a case-marked root with a nominal nsubj and a wh token filters the subject by the root;
        // otherwise the root itself is asked, unless it is copular without any wh token.
        if (IsNominal(t, clauseRoot))
        {
            // A case-marked nominal root with a nominal subject and a wh token asks for the
            // subject, filtered by the root. For example, "Which cities are in France?" asks for
            // cities, with France passed back as filterFromRoot.
            if (t.FirstChild(clauseRoot, "case") is not null
                && t.FirstChild(clauseRoot, "nsubj") is int postp && IsNominal(t, postp)
                && WhTokenUnder(lang, t, clauseRoot) is not null)
            {
                filterFromRoot = clauseRoot;
                return postp;
            }

            // A copular nominal root with no wh token is a statement-like shape and asks for
            // nothing; any other nominal root asks for itself.
            if (WhTokenUnder(lang, t, clauseRoot) is null && t.FirstChild(clauseRoot, "cop") is not null)
                return null;
            return clauseRoot;
        }

        return null;
    }

    private static bool IsNominal(DependencyTree t, int idx)
    {
        // Only NOUN and PROPN count as nominal; pronouns and numerals do not.
        string upos = t.Upos(idx);
        return upos == "NOUN" || upos == "PROPN";
    }

    private static bool IsWhWord(ILanguage lang, string surface) =>
        lang.IsInterrogativePron(surface);

    private static int? WhTokenUnder(ILanguage lang, DependencyTree t, int clauseRoot)
    {
        // Returns the first interrogative token in sentence order whose head chain reaches the
        // clause root.
        for (int i = 1; i <= t.Count; i++)
            if (IsWhWord(lang, t.Surface(i)) && UnderClause(t, i, clauseRoot))
                return i;
        return null;
    }

    // ---- Set construction: what to count ---------------------------------

    private static SetExpr BuildSet(
        ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int asked, int? filterFromRoot)
    {
        // Filter layers wrap in a fixed order: participle amods, case-marked nmods, acl clauses,
        // the filtering root, then the governing verb's obliques. The last layer added is the
        // outermost FilterSet.
        SetExpr set = new OfTypeSet(TypePhrase(lang, isKnownWord, t, asked));
        set = AttachPropertyFilters(lang, isKnownWord, t, asked, set);
        set = AttachNominalFilters(t, asked, set);
        set = AttachClausalFilters(t, asked, set);
        // The root filter uses the root's case marker as relation and the root phrase as argument.
        // For example, "in" and France give FilterSet(city set, "in", "France").
        if (filterFromRoot is int root && t.FirstChild(root, "case") is int ca)
            set = new FilterSet(set, t.Surface(ca), t.Phrase(root));

        // Case-marked obliques of a governing verb narrow the set too.
        int head = t.HeadOf(asked);
        if (head != 0 && t.Upos(head) == "VERB")
        {
            foreach ((int child, string rel) in t.Children(head))
            {
                if (rel != "obl")
                    continue;
                if (t.FirstChild(child, "case") is int prep)
                    set = new FilterSet(set, t.Surface(prep), t.Phrase(child));
            }
        }

        return set;
    }

    /// <summary>Type phrase of the asked nominal without participle, superlative or ordinal modifiers; last word singularised.</summary>
    private static string TypePhrase(ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int asked)
    {
        // Removes every word matching a participle, superlative or ordinal amod,
        // case-insensitively. For example, "largest cities" with amod "largest" keeps "cities" and
        // singularises it to "city". If every word is removed, the plain phrase is used instead.
        var words = t.AttributiveHead(asked).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        foreach (int amod in t.ChildrenWith(asked, "amod"))
        {
            string asSurface = t.Surface(amod);
            string drop = asSurface.ToLowerInvariant();
            if (t.Upos(amod) == "VERB" || lang.IsSuperlative(asSurface, isKnownWord) || lang.IsOrdinal(asSurface))
                words.RemoveAll(p => string.Equals(p, drop, StringComparison.OrdinalIgnoreCase));
        }

        string phrase = words.Count == 0 ? t.Phrase(asked) : string.Join(' ', words);
        string[] parts = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return phrase;
        parts[^1] = lang.SingularizeNoun(parts[^1], isKnownWord);
        return string.Join(' ', parts);
    }

    private static SetExpr AttachPropertyFilters(
        ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int noun, SetExpr set)
    {
        // Only participle amods (VERB) that are not superlative or ordinal become filters, under
        // the fixed relation "attr". For example, "stolen paintings" gives FilterSet(set, "attr",
        // "stolen").
        foreach (int amod in t.ChildrenWith(noun, "amod"))
        {
            string surface = t.Surface(amod);
            if (lang.IsSuperlative(surface, isKnownWord) || lang.IsOrdinal(surface))
                continue;
            if (t.Upos(amod) != "VERB")
                continue;

            set = new FilterSet(set, "attr", t.Phrase(amod));
        }

        return set;
    }

    private static SetExpr AttachNominalFilters(DependencyTree t, int noun, SetExpr set)
    {
        // Each nmod child with a case marker adds a filter keyed by that preposition, in child
        // order; nmods without a case marker are skipped.
        foreach ((int child, string rel) in t.Children(noun))
        {
            if (rel != "nmod")
                continue;
            if (t.FirstChild(child, "case") is not int prep)
                continue;
            set = new FilterSet(set, t.Surface(prep), t.Phrase(child));
        }

        return set;
    }

    /// <summary>
    /// acl participle's object filter: "How many terms are in statements that prove themselves?" → FilterSet over the
    /// acl VERB's obj child; without an object, its first case-marked obl, else its nominal nsubj.
    /// </summary>
    private static SetExpr AttachClausalFilters(DependencyTree t, int noun, SetExpr set)
    {
        // Each acl verb child adds at most one filter, with its own surface as relation. The
        // argument is its object; failing that, its first case-marked obl; failing that, its
        // nominal subject.
        foreach ((int child, string rel) in t.Children(noun))
        {
            if (rel != "acl" || t.Upos(child) != "VERB")
                continue;

            if (t.FirstChild(child, "obj") is int obj)
                set = new FilterSet(set, t.Surface(child), t.Phrase(obj));
            else
            {
                bool boundOblique = false;
                foreach ((int obliqueRoot, string obliqueRel) in t.Children(child))
                {
                    if (obliqueRel != "obl")
                        continue;
                    if (t.FirstChild(obliqueRoot, "case") is null)
                        continue;
                    set = new FilterSet(set, t.Surface(child), t.Phrase(obliqueRoot));
                    boundOblique = true;
                    break;
                }

                if (!boundOblique && t.FirstChild(child, "nsubj") is int passiveSubj && IsNominal(t, passiveSubj))
                    set = new FilterSet(set, t.Surface(child), t.Phrase(passiveSubj));
            }
        }

        return set;
    }
}
