using System;
using System.Linq;
using Brabevex.Engine.Grammar.DependencyParser;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.Understanding;

namespace Brabevex.Engine.Reason.IntentIr;

public static partial class IntentGeometry
{
    /// <summary>
    /// "How do birds fly?" / "Why do birds migrate?" — a how/why adverb on a non-copular verb
    /// with a nominal subject projects the action's manner (<see cref="ProjectVia.PassiveHow"/>)
    /// or reason (<see cref="ProjectVia.Why"/>) from the singular subject.
    /// </summary>
    private static QueryPlan? TryCompileHowWhyAction(ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int clauseRoot)
    {
        if (t.Upos(clauseRoot) != "VERB")
            return null;

        ProjectVia? via = null;
        foreach (int m in t.ChildrenWith(clauseRoot, "advmod"))
        {
            string surface = t.Surface(m);
            if (IsHowWord(lang, surface)) { via = ProjectVia.PassiveHow; break; }
            if (lang.IsReasonInterrogative(surface)) { via = ProjectVia.Why; break; }
        }
        if (via is not ProjectVia asked)
            return null;

        string verb = t.Surface(clauseRoot);
        if (lang.IsCopulaForm(verb) || lang.IsLinkingCopula(verb))
            return null;

        // Passive "how is X made" has the patient as nsubj:pass; active clauses use nsubj.
        if ((t.FirstChild(clauseRoot, "nsubj") ?? t.FirstChild(clauseRoot, "nsubj:pass")) is not int subject
            || !IsNominal(t, subject))
            return null;

        string anchor = lang.SingularizeNoun(t.Phrase(subject), isKnownWord);
        if (anchor.Length == 0)
            return null;

        return new ProjectPlan(anchor, ProjectDirection.Forward, verb, asked, t.PhraseWithDeterminer(subject));
    }

    /// <summary>
    /// Copular property claim without a wh token: "Is the sky blue?", "Are cats friendly?",
    /// "Must a judge be impartial?". The adjectival predicate is the property and the nominal
    /// subject the holder; nominal predicates are left to the kind-holds path.
    /// </summary>
    private static QueryPlan? TryCompileHolds(
        ILanguage lang, Func<string, bool> isKnownWord, DependencyTree t, int clauseRoot, string leadingAux)
    {
        if (t.Upos(clauseRoot) != "ADJ")
            return null;
        if (WhTokenUnder(lang, t, clauseRoot) is not null)
            return null;
        if (t.FirstChild(clauseRoot, "nsubj") is not int subject || !IsNominal(t, subject))
            return null;

        string holder = lang.SingularizeNoun(t.Phrase(subject), isKnownWord);
        string property = t.Surface(clauseRoot).ToLowerInvariant();
        if (holder.Length == 0 || property.Length == 0)
            return null;

        string display = t.PhraseWithDeterminer(subject);
        bool plural = lang.IsPluralCopula(leadingAux)
            || (t.FirstChild(subject, "det") is int det && lang.IsUniversalQuantifier(t.Surface(det)));

        ModalForce force = lang.ModalForceOf(leadingAux);
        if (force != ModalForce.None)
            return new ModalHoldsPlan(holder, property, force, display, plural);

        bool negated = t.ChildrenWith(clauseRoot, "advmod")
            .Any(a => lang.NegationMarkers.Contains(t.Surface(a)));
        return new HoldsPlan(holder, property, display, negated, plural);
    }
}
