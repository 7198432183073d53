using System;
using System.Collections.Generic;
using System.Linq;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Grammar.DependencyParser;

public static partial class DependencyClauseExtractor
{
    /// <summary>
    /// Verb obliques as typed facts: "she was born in Paris in 1990" gives (she, AtLoc, born,
    /// Paris) and (she, When, born, 1990). Only prepositions <see cref="TypedRelation"/> can
    /// classify emit; negated clauses, noun-phrase-internal verbs and figurative quoted
    /// complements emit nothing.
    /// </summary>
    private static void EmitVerbObliques(DependencyTree tree, ILanguage lang, List<DepTriple> outTriples,
        IReadOnlySet<string>? locativeNouns, IReadOnlySet<string>? figurativeQuotes)
    {
        int n = tree.Count;
        for (int v = 1; v <= n; v++)
        {
            if (tree.Upos(v) != "VERB") continue;
            if (ClauseIsNegated(tree, v, lang) || IsNounPhraseInternalVerb(tree, v)) continue;
            string verb = tree.Surface(v);
            if (IsPossessedNoun(verb, lang)) continue;
            int? subject = IsPassiveVoice(tree, v, lang) ? PassiveSubject(tree, v) ?? tree.FirstChild(v, Nsubj) : null;
            subject ??= tree.FirstChild(v, Nsubj) ?? tree.FirstChild(v, "csubj") ?? ResolveSharedSubject(tree, v, 0);
            if (subject is not int sj) continue;
            // The passive agent ("by X") is the doer, not a circumstance of the event.
            int? agent = ByAgent(tree, v, lang);
            FactTense tense = ClauseTense(tree, v, lang);
            bool hedged = ClauseHedged(tree, v, lang);
            string? introducer = ClauseIntroducer(tree, v, lang);
            foreach (int oblique in tree.ChildrenWith(v, Obl))
            {
                if (oblique == agent) continue;
                if (tree.FirstChild(oblique, Case) is not int prep) continue;
                string phrase = DatePhrase(tree, oblique, lang);
                if (phrase.Length == 0 || IsFigurativeQuotedComplement(phrase, figurativeQuotes)) continue;
                if (TypedRelation(CaseWithFixed(tree, prep), phrase, lang, locativeNouns) is not TripleRelation relation) continue;
                foreach (int actor in tree.Conjuncts(sj))
                    outTriples.Add(new DepTriple(ReferentPhrase(tree, actor, lang), relation, verb, phrase, null, false, false, null,
                        tense, introducer, null, false, default, false, hedged));
            }
        }
    }

    /// <summary>
    /// The subject of a copular clause the parser left subjectless by hanging it under the
    /// predicate as an adjective: "Red is a color" parses "red" as an amod of "color". The amod
    /// that stands before the copula is the subject; null when there is none.
    /// </summary>
    private static int? MisparsedCopularSubject(DependencyTree tree, int head)
    {
        if (head < 1 || tree.FirstChild(head, Cop) is not int cop) return null;
        if (tree.FirstChild(head, Nsubj) is not null || tree.FirstChild(head, "csubj") is not null) return null;
        foreach (int amod in tree.ChildrenWith(head, Amod))
            if (amod < cop) return amod;
        return null;
    }

    /// <summary>
    /// True when the possessed noun is the subject of a copular clause ("his name is John"):
    /// the copular fact already carries the possessor, so a separate Has fact adds nothing.
    /// </summary>
    private static bool OnlyIntroducesTheSubject(DependencyTree tree, int possessed)
    {
        if (possessed < 1 || Base(tree.RelationOf(possessed)) != Nsubj) return false;
        int clauseHead = tree.HeadOf(possessed);
        return clauseHead >= 1 && tree.FirstChild(clauseHead, Cop) is not null;
    }

    /// <summary>
    /// Whether a token the tagger read as a noun is a verb after all: the word alone behind the
    /// language's probe auxiliary ("will migrate") is re-tagged, and must come back a VERB.
    /// </summary>
    private static bool ProbeConfirmsVerb(DependencyTree tree, int idx, ILanguage lang)
    {
        string aux = lang.PredicateProbeAuxiliary;
        if (aux.Length == 0) return false;
        string word = tree.Surface(idx);
        if (word.Length == 0 || !word.All(char.IsLetter)) return false;
        DependencyParse probe = DependencyPipeline.Parse(new[] { aux, word });
        return probe.Upos.Count == 2 && probe.Upos[1] == "VERB";
    }
}
