/*
 * Turns one Universal Dependencies parse into a flat list of DepTriple facts, and also offers
 * helpers that scan parses for locative nouns and for subject surfaces. Extract tries every token
 * as a clause head. Copular heads yield IsA, NotIsA, Attr and prepositional facts; verb heads
 * yield Did, DidIntrans, Has and IsA facts. Each fact copies its clause's tense, hedge flag and
 * subordinator. Fixed passes then add oblique, noun-modifier and causal facts, and a final repair
 * pass may rename subjects already in the list. The helpers are static and share no state except
 * the output list passed from pass to pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Grammar.DependencyParser;

/// <summary>
/// Projects a Universal Dependencies <see cref="DependencyParse"/> into triples by walking the head graph: predicates are the clause heads
/// (verbs and copular adjectives), and arguments come from the labelled outgoing edges.
/// </summary>
public static partial class DependencyClauseExtractor
{

    // ---- Universal Dependencies relation labels, bare of any ":subtype" suffix (see Base) ----
    private const string Nsubj = "nsubj", Cop = "cop", Obj = "obj", Iobj = "iobj", Amod = "amod", Nmod = "nmod", Obl = "obl", Case = "case",
        Appos = "appos", Acl = "acl", Det = "det", Xcomp = "xcomp", Aux = "aux", Advmod = "advmod", Mark = "mark", Advcl = "advcl",
        Cc = "cc", Conj = "conj", Flat = "flat";

    /// <summary>Projects <paramref name="parse"/> into triples using <paramref name="lang"/>'s predicates. Pass the corpus-wide
    /// <paramref name="locativeNouns"/> set (usually <see cref="CollectLocativeNouns"/> of every parse in the run) to type an ambiguous spatial
    /// preposition from an object whose head is known to denote a place.</summary>
    public static IReadOnlyList<DepTriple> Extract(DependencyParse parse, ILanguage lang, IReadOnlySet<string>? locativeNouns = null,
        Func<string, bool>? isKnownWord = null, IReadOnlySet<string>? figurativeQuotes = null)
    {
        // Tokens are numbered from 1 to tree.Count and head index 0 marks the root position. That
        // is why every loop here starts at 1 and head checks require a value of at least 1.
        ArgumentNullException.ThrowIfNull(parse);
        ArgumentNullException.ThrowIfNull(lang);
        DependencyTree tree = new(parse);
        int n = tree.Count;
        List<DepTriple> outTriples = new();
        // Each token is tried in turn as a clause head. A token with a cop child and a subject
        // takes the copular branch. Otherwise only VERB tokens produce facts, so nouns and
        // adjectives without a copula yield nothing in this loop.
        for (int v = 1; v <= n; v++)
        {
            int? cop = tree.FirstChild(v, Cop);
            // Clausal subjects count as well. The verb branch below reuses subj before it tries
            // any shared-subject lookup.
            int? subj = tree.FirstChild(v, Nsubj) ?? tree.FirstChild(v, "csubj");
            // When a copula has no labelled subject, MisparsedCopularSubject is asked for a
            // substitute before the branch is chosen.
            if (cop is not null && subj is null)
                subj = MisparsedCopularSubject(tree, v);
            if (cop is not null && subj is int sj)
            {
                // An expletive subject on a clause that also has an acl child skips the whole
                // clause. An expletive without an acl child falls through and is used as the
                // subject.
                if (lang.IsExpletivePronoun(tree.Surface(sj)))
                {
                    var alternatives = tree.FirstChild(v, Acl);
                    if (alternatives is not null) continue;
                }
                // Conjoined subjects fan out: every fact in this branch is emitted once per token
                // in this list.
                List<int> subjects = tree.Conjuncts(sj);
                // Tense, hedge, subordinator and negation are computed once per clause and copied
                // into every triple the clause yields.
                FactTense commonClauseTense = ClauseTense(tree, v, lang);
                bool commonClauseHedged = ClauseHedged(tree, v, lang);
                string? commonClauseIntroducer = ClauseIntroducer(tree, v, lang);
                bool copularNegated = ClauseIsNegated(tree, v, lang);
                // A case marker on the copular head marks a prepositional predicate. TypedRelation
                // picks the relation from the preposition and the head's attributive text. A
                // negated clause, or a preposition that types to nothing, emits no triple here.
                if (tree.FirstChild(v, Case) is int prep)
                {
                    string predicateHead = tree.AttributiveHead(v);
                    if (TypedRelation(tree.Surface(prep), predicateHead, lang, locativeNouns) is TripleRelation prepRelation && !copularNegated)
                        foreach (int p in subjects)
                            outTriples.Add(new DepTriple(CopularSubjectSurface(tree, p, v, lang), prepRelation, "", predicateHead, null, false, false, null,
                                commonClauseTense, commonClauseIntroducer, null, false, default, false, commonClauseHedged));
                }
                else
                {
                    // Needed only under negation. The earliest adversative coordinator among the
                    // head's conjuncts divides the negated complements from the affirmed ones.
                    int? adverseAdversativeCoordinator = copularNegated ? AdversativeCoordinatorOf(tree, v, lang) : null;
                    // The complement list holds the head itself, its conjuncts, bare nominal
                    // coordinates reached through nmod, and any noun recovered from a determined
                    // adjective.
                    List<int> comps = CopulaComplements(tree, v);
                    // The coordinator word of the complement group is stored on each plain
                    // complement triple. It is null when there is only one complement.
                    string? compConnective = ConnectiveOf(tree, comps);
                    foreach (int comp in comps)
                    {
                        // Verbal complements are separate clauses; they are handled when the outer
                        // loop reaches them as heads.
                        if (tree.Upos(comp) == "VERB") continue;
                        // A complement with its own subject is a separate coordinated clause, so
                        // it is not credited to this clause's subjects. The head itself is exempt
                        // because its subject is this clause's subject.
                        if (comp != v && HasOwnSubject(tree, comp))
                            continue;
                        // A negation before an adversative coordinator ("not X but Y") covers only the complements ahead of it.
                        bool compNegated = copularNegated
                            && (adverseAdversativeCoordinator is not int adversative || comp < adversative);
                        // Example: for "X is not a Y but a Z", Y comes before "but" and becomes
                        // NotIsA, while Z comes after it and stays IsA. Adjectives become Attr;
                        // everything else starts as IsA.
                        TripleRelation complementKind = tree.Upos(comp) == "ADJ" ? TripleRelation.Attr : TripleRelation.IsA;
                        // There is no negative attribute relation, so a negated adjective is
                        // dropped. A negated noun becomes NotIsA.
                        if (complementKind == TripleRelation.Attr && compNegated) continue;
                        if (complementKind == TripleRelation.IsA && compNegated)
                            complementKind = TripleRelation.NotIsA;
                        string compSurf = tree.Phrase(comp);
                        // Numeric or temporal nouns are not treated as kinds and never become IsA
                        // or NotIsA targets. Adjectives skip this filter.
                        if (complementKind != TripleRelation.Attr && lang.IsNumericOrTemporalSurface(compSurf)) continue;
                        // A complement whose word has number value one, as in "one of the Y", is
                        // not a kind itself. isOneOf suppresses the direct IsA, and the "of"
                        // members are emitted below instead.
                        bool isOneOf = complementKind == TripleRelation.IsA && lang.NumberWordValue(tree.Surface(comp)) == 1;
                        // An adjective with a prepositional tail is replaced by the whole
                        // lowercased span. A degree hedge is then put in front, giving for example
                        // "nearly afraid of dogs".
                        if (complementKind == TripleRelation.Attr && PredicateComplementOf(tree, comp, lang, isKnownWord) is string predicateComplement)
                            compSurf = predicateComplement;
                        if (complementKind == TripleRelation.Attr && DegreeHedgeOf(tree, comp, lang) is string degreeHedge)
                            compSurf = degreeHedge + " " + compSurf;
                        // Definiteness comes from the complement's own determiner, or else from
                        // the clause head's. Both flags stay false when neither has a determiner.
                        bool indefinite = complementKind == TripleRelation.IsA && ComplementIsIndefinite(tree, comp, v, lang);
                        bool definite = complementKind == TripleRelation.IsA && ComplementIsDefinite(tree, comp, v, lang);
                        if (!isOneOf)
                            foreach (int p in subjects)
                                outTriples.Add(new DepTriple(CopularSubjectSurface(tree, p, v, lang), complementKind, "", compSurf, null, indefinite, definite, null,
                                    commonClauseTense, commonClauseIntroducer, compConnective, false, default, false, commonClauseHedged));
                        // Each ordinal modifier on an adjective complement adds its own Attr
                        // triple next to the adjective.
                        if (complementKind == TripleRelation.Attr)
                            foreach (string ordinal in OrdinalAmodsOf(tree, comp, lang))
                                foreach (int p in subjects)
                                    outTriples.Add(new DepTriple(CopularSubjectSurface(tree, p, v, lang), TripleRelation.Attr, "", ordinal, null, false, false, null,
                                        commonClauseTense, commonClauseIntroducer, null, false, default, false, commonClauseHedged));
                        // An ordinal or superlative modifier gives a narrower kind phrase. It is
                        // emitted as a second IsA only when its text differs from the plain
                        // complement text.
                        if (complementKind == TripleRelation.IsA
                            && DiscriminatingComplement(tree, comp, lang, isKnownWord) is { } discPhrase
                            && !string.Equals(discPhrase, compSurf, StringComparison.Ordinal))
                            foreach (int p in subjects)
                                outTriples.Add(new DepTriple(CopularSubjectSurface(tree, p, v, lang), TripleRelation.IsA, "", discPhrase, null, false, false, null,
                                    commonClauseTense, commonClauseIntroducer, null, false, default, false, commonClauseHedged));
                        // For a head such as "kind" or "type", or a one-of complement, the nouns
                        // after "of" become the real IsA targets. A member whose text equals the
                        // subject, ignoring case, is skipped so that no fact points at itself.
                        if (complementKind == TripleRelation.IsA && !compNegated && (IsMetaTaxonomicKindHead(compSurf) || isOneOf))
                        {
                            foreach (int objHead in OfKindComplements(tree, comp))
                            {
                                string objPhrase = tree.Phrase(objHead);
                                if (objPhrase.Length == 0 || lang.IsNumericOrTemporalSurface(objPhrase)) continue;
                                bool isIndef = ComplementIsIndefinite(tree, objHead, v, lang);
                                foreach (int p in subjects)
                                {
                                    string subjectSurface = CopularSubjectSurface(tree, p, v, lang);
                                    if (string.Equals(subjectSurface, objPhrase, StringComparison.OrdinalIgnoreCase))
                                        continue;
                                    outTriples.Add(new DepTriple(subjectSurface, TripleRelation.IsA, "", objPhrase, null, isIndef, false, null,
                                        commonClauseTense, commonClauseIntroducer, null, false, default, false, commonClauseHedged));
                                }
                            }
                        }
                        // Companions named with a comitative marker get IsA to every kind of this
                        // complement. The kinds are the "of" members for kind heads and one-of
                        // complements, and the complement text otherwise.
                        if (complementKind == TripleRelation.IsA && !compNegated)
                        {
                            List<string> kinds = new();
                            if (isOneOf || IsMetaTaxonomicKindHead(compSurf))
                            {
                                foreach (int kindHead in OfKindComplements(tree, comp))
                                {
                                    string kindPhrase = tree.Phrase(kindHead);
                                    if (kindPhrase.Length > 0 && !lang.IsNumericOrTemporalSurface(kindPhrase))
                                        kinds.Add(kindPhrase);
                                }
                            }
                            else
                                kinds.Add(compSurf);
                            foreach (int companion in ComitativeCompanions(tree, v, comp, lang))
                            {
                                string companionPhrase = tree.Phrase(companion);
                                if (companionPhrase.Length == 0 || lang.IsNumericOrTemporalSurface(companionPhrase)) continue;
                                foreach (string kind in kinds)
                                {
                                    if (string.Equals(companionPhrase, kind, StringComparison.OrdinalIgnoreCase)) continue;
                                    outTriples.Add(new DepTriple(companionPhrase, TripleRelation.IsA, "", kind, null, false, false, null,
                                        commonClauseTense, commonClauseIntroducer, null, false, default, false, commonClauseHedged));
                                }
                            }
                        }
                    }
                    // An affirmed adjective head with bare nouns after it, attached as obl or nmod
                    // without a case marker, treats those nouns as kinds of each subject.
                    if (!copularNegated && tree.Upos(v) == "ADJ")
                    {
                        foreach (int kindNoun in TrailingKindNouns(tree, v))
                        {
                            string kindPhrase = tree.Phrase(kindNoun);
                            if (kindPhrase.Length == 0 || lang.IsNumericOrTemporalSurface(kindPhrase)) continue;
                            bool kindIndefinite = ComplementIsIndefinite(tree, kindNoun, v, lang);
                            foreach (int p in subjects)
                                outTriples.Add(new DepTriple(CopularSubjectSurface(tree, p, v, lang), TripleRelation.IsA, "", kindPhrase, null, kindIndefinite, false, null,
                                    commonClauseTense, commonClauseIntroducer, null, false, default, false, commonClauseHedged));
                        }
                    }
                }
            }
            else if (tree.Upos(v) == "VERB")
            {
                // The verb's surface form, not a lemma, becomes the relation text of Did and
                // DidIntrans triples.
                string relation = tree.Surface(v);
                // Negated verb clauses are dropped entirely. Negated copular clauses, by contrast,
                // can still yield NotIsA.
                if (ClauseIsNegated(tree, v, lang)) continue;
                // A verb inside a noun phrase recovered from a determined adjective is not a
                // predicate. Neither is a form the language reads as a possessed noun.
                if (IsNounPhraseInternalVerb(tree, v)) continue;
                if (IsPossessedNoun(relation, lang)) continue;

                FactTense verbTense = ClauseTense(tree, v, lang);
                bool verbHedged = ClauseHedged(tree, v, lang);
                string? verbIntroducer = ClauseIntroducer(tree, v, lang);
                // With a passive by-agent, the agent becomes the doer. The continue at the end of
                // this block means the surface subject is never credited as an actor.
                if (ByAgent(tree, v, lang) is int agent && IsPassiveVoice(tree, v, lang))
                {
                    // For a participle modifying a noun ("the book written by ..."), the modified
                    // noun serves as antecedent for relative pronouns. When there is no passive
                    // subject, it also serves as the patient.
                    bool passiveIsModifier = tree.RelationOf(v) == Acl && tree.HeadOf(v) >= 1;
                    string? modifiedHead = passiveIsModifier ? tree.Phrase(tree.HeadOf(v)) : null;
                    int? passiveSubject = PassiveSubject(tree, v);
                    foreach (int agentHead in AgentHeadTokens(tree, agent))
                    {
                        string agentPhrase = ReferentPhrase(tree, agentHead, lang);
                        // With a passive subject, each conjoined patient gets its own Did triple.
                        // The continue skips the modifier fallback for this agent only.
                        if (passiveSubject is int patientHead)
                        {
                            List<int> patients = tree.Conjuncts(patientHead);
                            string? patientConnective = ConnectiveOf(tree, patients);
                            foreach (int arg in patients)
                                outTriples.Add(new DepTriple(agentPhrase, TripleRelation.Did, relation, RelOrNounPhrase(tree, arg, modifiedHead, lang), null, false, false, null,
                                    verbTense, verbIntroducer, patientConnective, false, default, false, verbHedged));
                            continue;
                        }
                        if (passiveIsModifier)
                            outTriples.Add(new DepTriple(agentPhrase, TripleRelation.Did, relation, tree.NounPhrase(tree.HeadOf(v)), null, false, false, null,
                                verbTense, verbIntroducer, null, false, default, false, verbHedged));
                    }
                    continue;
                }

                // A verb without its own subject borrows one up a conj, xcomp or advcl chain. A
                // verb with no resolvable subject yields nothing.
                int? verbSubject = subj ?? ResolveSharedSubject(tree, v, 0);
                if (verbSubject is not int vs) continue;
                // Inside a relative clause, a relative pronoun argument is replaced by the
                // modified head's phrase. "who" in "the man who left" therefore becomes the head
                // noun's phrase.
                string? antecedent = tree.RelationOf(v) == Acl && tree.HeadOf(v) >= 1 ? tree.Phrase(tree.HeadOf(v)) : null;
                List<int> actors = tree.Conjuncts(vs);
                // A linking copula with an xcomp complement is handled like a copula: nouns give
                // IsA and adjectives give Attr, with the same ordinal, discriminating and kind-of
                // extras. There is no negation split, because negated verbs were already dropped.
                if (lang.IsLinkingCopula(relation) && tree.FirstChild(v, Xcomp) is int cm)
                {
                    List<int> comps = tree.Conjuncts(cm);
                    string? compConnective = ConnectiveOf(tree, comps);
                    foreach (int comp in comps)
                    {
                        if (tree.Upos(comp) == "VERB") continue;
                        TripleRelation complementKind = tree.Upos(comp) == "ADJ" ? TripleRelation.Attr : TripleRelation.IsA;
                        string compSurf = tree.Phrase(comp);
                        if (complementKind == TripleRelation.IsA && lang.IsNumericOrTemporalSurface(compSurf)) continue;
                        bool indefinite = complementKind == TripleRelation.IsA && ComplementIsIndefinite(tree, comp, v, lang);
                        foreach (int actor in actors)
                            outTriples.Add(new DepTriple(RelOrNounPhrase(tree, actor, antecedent, lang), complementKind, "", compSurf, null, indefinite, false, null,
                                verbTense, verbIntroducer, compConnective, false, default, false, verbHedged));
                        if (complementKind == TripleRelation.Attr)
                            foreach (string ordinal in OrdinalAmodsOf(tree, comp, lang))
                                foreach (int actor in actors)
                                    outTriples.Add(new DepTriple(RelOrNounPhrase(tree, actor, antecedent, lang), TripleRelation.Attr, "", ordinal, null, false, false, null,
                                        verbTense, verbIntroducer, null, false, default, false, verbHedged));
                        if (complementKind == TripleRelation.IsA
                            && DiscriminatingComplement(tree, comp, lang, isKnownWord) is { } discPhrase
                            && !string.Equals(discPhrase, compSurf, StringComparison.Ordinal))
                            foreach (int actor in actors)
                                outTriples.Add(new DepTriple(RelOrNounPhrase(tree, actor, antecedent, lang), TripleRelation.IsA, "", discPhrase, null, false, false, null,
                                    verbTense, verbIntroducer, null, false, default, false, verbHedged));
                        if (complementKind == TripleRelation.IsA && IsMetaTaxonomicKindHead(compSurf))
                        {
                            foreach (int objHead in OfKindComplements(tree, comp))
                            {
                                string objPhrase = tree.Phrase(objHead);
                                if (objPhrase.Length == 0 || lang.IsNumericOrTemporalSurface(objPhrase)) continue;
                                foreach (int actor in actors)
                                    outTriples.Add(new DepTriple(RelOrNounPhrase(tree, actor, antecedent, lang), TripleRelation.IsA, "", objPhrase, null, false, false, null,
                                        verbTense, verbIntroducer, null, false, default, false, verbHedged));
                            }
                        }
                    }
                }

                // A direct object parsed as a determined adjective is swapped for the noun found
                // beneath it.
                int? obj = tree.FirstChild(v, Obj);
                if (obj is int directObject && DeterminedAdjectivePredicate(tree, directObject) is int determinedNoun)
                    obj = determinedNoun;
                // An object headed by a kind word gives its "of" members IsA triples for each
                // actor. The ordinary object triple below is still emitted as well.
                if (obj is int kindObject && IsMetaTaxonomicKindHead(tree.Phrase(kindObject)))
                {
                    foreach (int member in OfKindComplements(tree, kindObject))
                    {
                        string memberPhrase = tree.Phrase(member);
                        if (memberPhrase.Length == 0 || lang.IsNumericOrTemporalSurface(memberPhrase)) continue;
                        foreach (int actor in actors)
                            outTriples.Add(new DepTriple(RelOrNounPhrase(tree, actor, antecedent, lang), TripleRelation.IsA, "", memberPhrase, null, false, false, null,
                                verbTense, verbIntroducer, null, false, default, false, verbHedged));
                    }
                }
                if (obj is null)
                {
                    // When there is no object, a DidIntrans triple is emitted only for clause-level
                    // intransitive uses and never for passives or copulas.
                    if (IsIntransitiveAction(tree, v, relation, lang))
                        foreach (int actor in actors)
                            outTriples.Add(new DepTriple(RelOrNounPhrase(tree, actor, antecedent, lang), TripleRelation.DidIntrans, relation, null, null, false, false, null,
                                verbTense, verbIntroducer, null, false, default, false, verbHedged));
                }
                else
                {
                    // Obliques are computed once per verb and attached only to Has and Did
                    // triples. The value is null when no preposition types to a relation.
                    IReadOnlyList<string>? obliques = ActionObliqueModifiers(tree, v, lang, locativeNouns);
                    List<int> objects = tree.Conjuncts(obj.Value);
                    string? objConnective = ConnectiveOf(tree, objects);
                    foreach (int actor in actors)
                    {
                        foreach (int objHead in objects)
                        {
                            // Numeral objects and objects carrying a case marker get no triple.
                            // ObjectRelation chooses among Attr, IsA, Has and Did.
                            if (ObjectRelation(tree, lang, relation, objHead) is not TripleRelation objRelation) continue;
                            // Only Did keeps the verb text; Has, IsA and Attr carry an empty
                            // relation string.
                            string verbText = objRelation == TripleRelation.Did ? relation : "";
                            bool isAction = objRelation is TripleRelation.Has or TripleRelation.Did;
                            // A proper-name object continued by a prepositional proper name keeps
                            // the whole joined name. Other objects use their referent phrase.
                            string objPhrase = (isAction ? ProperNameContinuation(tree, objHead, lang) : null)
                                ?? RelOrNounPhrase(tree, objHead, antecedent, lang);
                            bool definite = ComplementIsDefinite(tree, objHead, v, lang);
                            bool indefinite = ComplementIsIndefinite(tree, objHead, v, lang);
                            outTriples.Add(new DepTriple(RelOrNounPhrase(tree, actor, antecedent, lang), objRelation, verbText, objPhrase, null, indefinite, definite,
                                isAction ? obliques : null, verbTense, verbIntroducer, objConnective, false, default, false, verbHedged));
                        }
                    }
                }
                // Each indirect object yields a further Did triple that names the recipient. This
                // is skipped for the language's possession verbs.
                if (!lang.IsPossessionVerb(relation))
                {
                    foreach (int recipient in tree.ChildrenWith(v, Iobj))
                        foreach (int actor in actors)
                            outTriples.Add(new DepTriple(RelOrNounPhrase(tree, actor, antecedent, lang), TripleRelation.Did, relation,
                                RelOrNounPhrase(tree, recipient, antecedent, lang), null, false, ComplementIsDefinite(tree, recipient, v, lang), null,
                                verbTense, verbIntroducer, null, false, default, false, verbHedged));
                }
            }
        }
        // The post passes run after the head loop. RecoverCompoundedPredicates must stay last
        // because it rewrites the Subject of triples already in the list.
        EmitVerbObliques(tree, lang, outTriples, locativeNouns, figurativeQuotes);
        EmitNounModifiers(tree, lang, outTriples, locativeNouns);
        EmitCausalEdges(tree, lang, outTriples);
        RecoverCompoundedPredicates(tree, lang, outTriples);
        return outTriples;
    }

    /// <summary>
    /// Repairs sentences whose real predicate was tagged as a noun, and runs only when the language
    /// supplies a probe auxiliary. With no VERB or AUX token, a NOUN root is handled in one of two
    /// ways. A two-token compound span ending at the root, with an oblique, gives subject
    /// DidIntrans root. A longer span with exactly one probe-confirmed inner compound noun gives
    /// left Did noun right. With verbs but no AUX, a compound nominal subject of a particle-marked
    /// VERB root is split into actor and predicate.
    /// </summary>
    private static void RecoverCompoundedPredicates(DependencyTree tree, ILanguage lang, List<DepTriple> outTriples)
    {
        if (lang.PredicateProbeAuxiliary.Length == 0) return;
        int n = tree.Count;
        bool hasVerb = false;
        for (int i = 1; i <= n; i++)
        {
            if (tree.Upos(i) is "VERB" or "AUX")
            {
                hasVerb = true;
                break;
            }
        }
        int root = 0;
        for (int i = 1; i <= n; i++)
        {
            if (tree.HeadOf(i) == 0)
            {
                root = i;
                break;
            }
        }
        // If no token has head 0, there is no root to inspect.
        if (root == 0) return;
        if (!hasVerb)
        {
            if (tree.Upos(root) != "NOUN") return;
            List<int> span = PileupSpan(tree, root);
            // span[1] == root means the root is the second of two tokens. The modifier span[0]
            // then becomes the subject.
            if (span.Count == 2 && span[1] == root
                && tree.Children(root).Any(child => Base(child.Item2) is Obl or Nmod)
                && ProbeConfirmsVerb(tree, root, lang))
            {
                string subject = tree.Phrase(span[0]);
                if (subject.Length == 0) return;
                bool hedged = ClauseHedged(tree, root, lang);
                outTriples.Add(new DepTriple(subject, TripleRelation.DidIntrans, tree.Surface(root), null, null, false, false, null,
                    FactTense.Unknown, null, null, false, default, false, hedged));
                string lemma = lang.CausalEdgeVerbLemma;
                if (lemma.Length > 0)
                    MintCausalObliques(tree, root, subject, lemma, FactTense.Unknown, hedged, lang, outTriples);
                return;
            }
            // The inner candidate must be neither the first token nor the root. That leaves both a
            // left and a right part, which needs at least three tokens.
            if (span.Count < 3) return;
            List<int> candidates = new();
            foreach (int w in span)
            {
                if (w != span[0] && w != root && tree.Upos(w) == "NOUN"
                    && tree.FirstChild(w, "compound") is not null && ProbeConfirmsVerb(tree, w, lang))
                    candidates.Add(w);
            }
            // With zero or several candidates the split is ambiguous, so nothing is emitted.
            if (candidates.Count != 1) return;
            int verb = candidates[0];
            // Example: span 1, 2, 3, 4 with root 4 and single candidate 2 gives left = word 1 and
            // right = "word3 word4". The triple is word1 Did word2 "word3 word4".
            string left = JoinSpan(tree, span, i => i < verb);
            string right = JoinSpan(tree, span, i => i > verb);
            if (left.Length == 0 || right.Length == 0) return;
            outTriples.Add(new DepTriple(left, TripleRelation.Did, tree.Surface(verb), right, null, false, false, null,
                FactTense.NonPast, null, null, false, default, false, false));
            return;
        }
        // Any auxiliary means the sentence already has a real verb group, so the second repair
        // does not apply.
        for (int i = 1; i <= n; i++)
            if (tree.Upos(i) == "AUX") return;
        if (tree.Upos(root) != "VERB") return;
        if (tree.FirstChild(root, Mark) is not int mark || tree.Upos(mark) != "PART") return;
        if (tree.FirstChild(root, Nsubj) is not int nominalSubject || tree.Upos(nominalSubject) != "NOUN") return;
        if (tree.FirstChild(nominalSubject, "compound") is not int compound) return;
        if (!ProbeConfirmsVerb(tree, nominalSubject, lang)) return;
        string merged = tree.Phrase(nominalSubject);
        string actor = tree.Phrase(compound);
        if (actor.Length == 0) return;
        outTriples.Add(new DepTriple(actor, TripleRelation.DidIntrans, tree.Surface(nominalSubject), null, null, false, false, null,
            FactTense.NonPast, null, null, false, default, false, false));
        // Earlier triples whose subject exactly matches the merged compound phrase, compared
        // case-sensitively, are moved to the actor.
        for (int i = 0; i < outTriples.Count; i++)
        {
            if (string.Equals(outTriples[i].Subject, merged, StringComparison.Ordinal))
                outTriples[i] = outTriples[i] with { Subject = actor };
        }
    }

    /// <summary>
    /// Collects the root and its compound and flat descendants at any depth, sorted into sentence
    /// order. Labels are compared exactly, so subtyped compounds are left out.
    /// </summary>
    private static List<int> PileupSpan(DependencyTree tree, int root)
    {
        List<int> span = new() { root };
        Stack<int> pending = new();
        pending.Push(root);
        while (pending.Count > 0)
        {
            int current = pending.Pop();
            foreach (var (child, rel) in tree.Children(current))
            {
                if (rel == "compound" || rel == Flat)
                {
                    span.Add(child);
                    pending.Push(child);
                }
            }
        }
        span.Sort();
        return span;
    }

    /// <summary>
    /// Joins, with single spaces and in span order, the surfaces of the span tokens accepted by
    /// take.
    /// </summary>
    private static string JoinSpan(DependencyTree tree, List<int> span, Func<int, bool> take)
    {
        List<string> words = new();
        foreach (int i in span)
            if (take(i))
                words.Add(tree.Surface(i));
        return string.Join(' ', words);
    }

    /// <summary>
    /// Adds cause Did lemma effect triples using the language's causal verb lemma; an empty lemma
    /// disables this pass. The effect is the subject phrase of each non-negated head. Causes come
    /// from non-negated adverbial clauses marked by a causal subordinator, and, for heads without
    /// an object, from causal obliques. Example: "X fell because Y broke" gives Y Did lemma X.
    /// </summary>
    private static void EmitCausalEdges(DependencyTree tree, ILanguage lang, List<DepTriple> outTriples)
    {
        string lemma = lang.CausalEdgeVerbLemma;
        if (lemma.Length == 0) return;
        int n = tree.Count;
        for (int head = 1; head <= n; head++)
        {
            if (tree.FirstChild(head, Nsubj) is not int subject || ClauseIsNegated(tree, head, lang)) continue;
            string effect = tree.Phrase(subject);
            if (effect.Length == 0) continue;
            FactTense tense = ClauseTense(tree, head, lang);
            bool hedged = ClauseHedged(tree, head, lang);
            foreach (int clause in tree.ChildrenWith(head, Advcl))
            {
                // Only adverbial clauses with a mark word can be causal. The mark's surface is
                // checked case-insensitively against the language's causal subordinators.
                if (tree.FirstChild(clause, Mark) is not int mark) continue;
                if (!ContainsIgnoreCase(lang.CausalSubordinators, tree.Surface(mark)) || ClauseIsNegated(tree, clause, lang)) continue;
                if ((tree.FirstChild(clause, Nsubj) ?? PassiveSubject(tree, clause)) is int cause)
                    MintCausalEdges(tree, cause, effect, lemma, tense, hedged, outTriples);
            }
            if (tree.FirstChild(head, Obj) is null)
                MintCausalObliques(tree, head, effect, lemma, tense, hedged, lang, outTriples);
        }
    }

    /// <summary>
    /// Scans obl and nmod children of the head. A child whose case marker, joined with its fixed
    /// parts, is a causal preposition contributes its conjuncts as causes.
    /// </summary>
    private static void MintCausalObliques(DependencyTree tree, int head, string effect, string lemma, FactTense tense, bool hedged, ILanguage lang,
        List<DepTriple> outTriples)
    {
        foreach (var (child, rel) in tree.Children(head))
        {
            if (Base(rel) is not (Obl or Nmod)) continue;
            if (tree.FirstChild(child, Case) is int prep && ContainsIgnoreCase(lang.CausalPrepositions, CaseWithFixed(tree, prep)))
                MintCausalEdges(tree, child, effect, lemma, tense, hedged, outTriples);
        }
    }

    /// <summary>
    /// Each conjoined cause gets its own edge. Empty phrases, and a cause identical to the effect,
    /// are skipped so that no edge points at itself.
    /// </summary>
    private static void MintCausalEdges(DependencyTree tree, int causeHead, string effect, string lemma, FactTense tense, bool hedged,
        List<DepTriple> outTriples)
    {
        foreach (int cause in tree.Conjuncts(causeHead))
        {
            string causePhrase = tree.Phrase(cause);
            if (causePhrase.Length == 0 || string.Equals(causePhrase, effect, StringComparison.Ordinal)) continue;
            outTriples.Add(new DepTriple(causePhrase, TripleRelation.Did, lemma, effect, null, false, false, null,
                tense, null, null, false, default, false, hedged));
        }
    }

    /// <summary>
    /// Returns the first cc word found on any member in list order. Returns null for fewer than two
    /// members or when no member carries a cc.
    /// </summary>
    internal static string? ConnectiveOf(DependencyTree tree, List<int> group)
    {
        if (group.Count < 2) return null;
        foreach (int member in group)
        {
            if (tree.FirstChild(member, Cc) is int cc)
                return tree.Surface(cc);
        }
        return null;
    }

    /// <summary>
    /// Rebuilds a multiword preposition from its head and its fixed children, head first. The
    /// result matches multiword entries in the language's preposition lists.
    /// </summary>
    private static string CaseWithFixed(DependencyTree tree, int caseTok)
    {
        List<string> words = new() { tree.Surface(caseTok) };
        foreach (var (child, rel) in tree.Children(caseTok))
            if (rel == "fixed")
                words.Add(tree.Surface(child));
        return string.Join(' ', words);
    }

    private static bool ContainsIgnoreCase(IReadOnlyList<string> list, string value)
    {
        foreach (string item in list)
            if (string.Equals(item, value, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// Builds "prep head" strings for obliques whose preposition types to a relation. It returns
    /// null rather than an empty list when nothing qualifies. Obliques without a case marker, or
    /// with an empty head text, are skipped.
    /// </summary>
    private static IReadOnlyList<string>? ActionObliqueModifiers(DependencyTree tree, int verb, ILanguage lang, IReadOnlySet<string>? locativeNouns)
    {
        List<string>? modifiers = null;
        foreach (int oblique in tree.ChildrenWith(verb, Obl))
        {
            if (tree.FirstChild(oblique, Case) is not int prep) continue;
            string head = tree.AttributiveHeadWithDeterminer(oblique);
            if (head.Length == 0) continue;
            if (TypedRelation(tree.Surface(prep), head, lang, locativeNouns) is not null)
                (modifiers ??= new List<string>()).Add(tree.Surface(prep) + " " + head);
        }
        return modifiers;
    }

    /// <summary>
    /// True for active and passive subject edges alike, since Base strips the subtype before the
    /// prefix test.
    /// </summary>
    private static bool HasOwnSubject(DependencyTree tree, int node)
    {
        foreach (var (_, rel) in tree.Children(node))
            if (Base(rel).StartsWith(Nsubj, StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <summary>
    /// Breadth-first walk from the head's conjuncts through bare nominal nmod coordinates. seen
    /// keeps each token once even when two paths reach it.
    /// </summary>
    private static List<int> CopulaComplements(DependencyTree tree, int head)
    {
        List<int> found = new();
        HashSet<int> seen = new();
        Queue<int> queue = new();

        void Visit(int x)
        {
            if (seen.Add(x))
            {
                found.Add(x);
                queue.Enqueue(x);
            }
        }

        foreach (int conjunct in tree.Conjuncts(head))
            Visit(conjunct);
        while (queue.Count > 0)
        {
            int current = queue.Dequeue();
            foreach (int nominal in tree.ChildrenWith(current, Nmod))
            {
                if (!IsBareNominalCoordinate(tree, nominal)) continue;
                foreach (int coordinate in tree.Conjuncts(nominal))
                    Visit(coordinate);
            }
        }
        // ToList takes a snapshot because Visit appends to found during this loop. Nouns added
        // here are not expanded further, since the queue is not drained again.
        foreach (int complement in found.ToList())
        {
            if (DeterminedAdjectivePredicate(tree, complement) is int noun)
                Visit(noun);
        }
        return found;
    }

    /// <summary>
    /// Asks the language for a possessive base of the verb's surface. A non-empty base that is not
    /// classified as a pronoun marks the token as a possessed noun.
    /// </summary>
    private static bool IsPossessedNoun(string verb, ILanguage lang)
    {
        string? possessor = lang.PossessiveBase(verb);
        if (possessor is not { Length: > 0 }) return false;
        return lang.Classify(possessor) != OpClass.Pron;
    }

    /// <summary>
    /// True when the verb hangs from a copular adjective whose recovered noun is itself headed by
    /// this verb, so the verb lies inside that noun phrase.
    /// </summary>
    private static bool IsNounPhraseInternalVerb(DependencyTree tree, int verb)
    {
        int head = tree.HeadOf(verb);
        if (head <= 0 || tree.Upos(head) != "ADJ" || tree.FirstChild(head, Cop) is null) return false;
        return DeterminedAdjectivePredicate(tree, head) is int noun && tree.HeadOf(noun) == verb;
    }

    /// <summary>
    /// For an adjective with a determiner, searches the subtree for the earliest NOUN or PROPN
    /// after the determiner. Any node that has a case child is skipped together with its branch.
    /// Example: determiner 3 with nouns 5 and 7 in the subtree gives 5. Returns null for
    /// non-adjectives or when no determiner is present.
    /// </summary>
    private static int? DeterminedAdjectivePredicate(DependencyTree tree, int adj)
    {
        if (tree.Upos(adj) != "ADJ" || tree.FirstChild(adj, Det) is not int det) return null;
        int? best = null;
        Stack<int> pending = new();
        pending.Push(adj);
        while (pending.Count > 0)
        {
            foreach (var (child, _) in tree.Children(pending.Pop()))
            {
                if (tree.FirstChild(child, Case) is not null) continue;
                pending.Push(child);
                if (child > det && tree.Upos(child) is "NOUN" or "PROPN" && (best is not int current || child < current))
                    best = child;
            }
        }
        return best;
    }

    /// <summary>
    /// A coordinate counts as bare only when it is a noun or proper noun with no case marker; a
    /// marked nominal is a prepositional modifier.
    /// </summary>
    private static bool IsBareNominalCoordinate(DependencyTree tree, int node)
    {
        if (tree.Upos(node) is not ("NOUN" or "PROPN")) return false;
        return !tree.ChildrenWith(node, Case).Any();
    }

    /// <summary>
    /// Lazily yields noun companions attached to the copular head, the complement, or its "of"
    /// members through appos, nmod, obl, conj or parataxis edges. Case markers are joined with
    /// spaces so multiword comitative markers can match. seen removes duplicates across anchors.
    /// </summary>
    private static IEnumerable<int> ComitativeCompanions(DependencyTree tree, int copHead, int comp, ILanguage lang)
    {
        List<int> anchors = new() { copHead };
        if (comp != copHead) anchors.Add(comp);
        anchors.AddRange(OfKindComplements(tree, comp));
        HashSet<int> seen = new();
        foreach (int anchor in anchors)
        {
            foreach (var (child, rel) in tree.Children(anchor))
            {
                if (Base(rel) is not (Appos or Nmod or Obl or Conj or "parataxis")) continue;
                List<string> markers = new();
                foreach (var (marker, markerRel) in tree.Children(child))
                    if (Base(markerRel) == Case)
                        markers.Add(tree.Surface(marker));
                if (markers.Count == 0 || !lang.IsComitativeMarker(string.Join(' ', markers))) continue;
                foreach (int companion in tree.Conjuncts(child))
                    if (tree.Upos(companion) is "NOUN" or "PROPN" && seen.Add(companion))
                        yield return companion;
            }
        }
    }

    /// <summary>
    /// Only the last word, lowercased, is checked against a fixed list of kind nouns. "The blood
    /// types" is true; "type of" is false because its last word is "of". Null or blank text is
    /// false.
    /// </summary>
    internal static bool IsMetaTaxonomicKindHead(string surface)
    {
        if (string.IsNullOrWhiteSpace(surface)) return false;
        string[] words = surface.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string last = words.Length == 0 ? surface : words[^1];
        return last is "group" or "groups" or "kind" or "kinds" or "type" or "types" or "sort" or "sorts" or "class" or "classes"
            or "form" or "forms" or "family" or "families" or "set" or "sets" or "variety" or "varieties" or "category" or "categories";
    }

    /// <summary>
    /// Yields the conjuncts of each noun or proper-noun nmod child whose case marker is "of",
    /// compared without regard to case.
    /// </summary>
    internal static IEnumerable<int> OfKindComplements(DependencyTree tree, int head)
    {
        foreach (int nominal in tree.ChildrenWith(head, Nmod))
        {
            if (tree.Upos(nominal) is not ("NOUN" or "PROPN")) continue;
            if (tree.FirstChild(nominal, Case) is int prep && string.Equals(tree.Surface(prep), "of", StringComparison.OrdinalIgnoreCase))
                foreach (int conjunct in tree.Conjuncts(nominal))
                    yield return conjunct;
        }
    }

    /// <summary>
    /// Yields the conjuncts of noun obl or nmod children that follow the adjective and carry no
    /// case marker. Prepositional modifiers are excluded.
    /// </summary>
    private static IEnumerable<int> TrailingKindNouns(DependencyTree tree, int adjHead)
    {
        foreach (var (child, rel) in tree.Children(adjHead))
        {
            if (Base(rel) is not (Obl or Nmod)) continue;
            if (tree.Upos(child) is not ("NOUN" or "PROPN")) continue;
            if (tree.FirstChild(child, Case) is null && child > adjHead)
                foreach (int conjunct in tree.Conjuncts(child))
                    yield return conjunct;
        }
    }

    /// <summary>
    /// Indefinite when the leading determiner equals one of the language's indefinite article
    /// forms, ignoring case and spaces around the list entries. No determiner means false.
    /// </summary>
    internal static bool ComplementIsIndefinite(DependencyTree tree, int comp, int head, ILanguage lang)
    {
        string? det = LeadingDetSurface(tree, comp, head);
        if (det is null) return false;
        foreach (string article in lang.IndefiniteArticleSurfaces)
            if (string.Equals(article.Trim(), det, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    internal static bool ComplementIsDefinite(DependencyTree tree, int comp, int head, ILanguage lang)
    {
        string? det = LeadingDetSurface(tree, comp, head);
        return det is not null && lang.IsDefiniteDeterminer(det);
    }

    /// <summary>
    /// Prefers the complement's own determiner and falls back to the clause head's, which covers
    /// parses that attach the determiner to the copular head.
    /// </summary>
    private static string? LeadingDetSurface(DependencyTree tree, int comp, int head)
    {
        int? det = tree.FirstChild(comp, Det) ?? tree.FirstChild(head, Det);
        return det is int d ? tree.Surface(d) : null;
    }

    /// <summary>
    /// Returns the first spatial preposition found on a conjunct other than the oblique itself.
    /// This lets a bare conjunct share its partner's preposition. Returns null when no such
    /// conjunct exists.
    /// </summary>
    internal static int? BorrowedConjunctPrep(DependencyTree tree, int obl, ILanguage lang)
    {
        foreach (int conjunct in tree.Conjuncts(obl))
        {
            if (conjunct == obl) continue;
            if (tree.FirstChild(conjunct, Case) is int prep && lang.IsSpatialPrep(tree.Surface(prep)))
                return prep;
        }
        return null;
    }

    /// <summary>
    /// Three passes over all tokens: nmod and appos edges, then amod adjectives, then
    /// truth-qualifier adverbs. Every triple made here has Unknown tense, no subordinator and no
    /// hedge flag.
    /// </summary>
    internal static void EmitNounModifiers(DependencyTree tree, ILanguage lang, List<DepTriple> outTriples, IReadOnlySet<string>? locativeNouns = null)
    {
        int n = tree.Count;
        for (int d = 1; d <= n; d++)
        {
            string rel = tree.RelationOf(d);
            int head = tree.HeadOf(d);
            if (rel == Nmod)
            {
                // A particle case marker or a pronoun nmod is read as a possessive: possessor Has
                // possessed head. OnlyIntroducesTheSubject can veto it.
                if (tree.ChildrenWith(d, Case).Any(cs => tree.Upos(cs) == "PART") || tree.Upos(d) == "PRON")
                {
                    if (!OnlyIntroducesTheSubject(tree, head))
                        outTriples.Add(new DepTriple(tree.Phrase(d), TripleRelation.Has, "", tree.Phrase(head), null, false, false, null,
                            FactTense.Unknown, null, null, false, default, false, false));
                }
                else if (tree.FirstChild(d, Case) is int prep && !lang.IsNumericOrTemporalSurface(tree.Phrase(head)))
                {
                    foreach (int k in tree.Conjuncts(d))
                    {
                        if (TypedRelation(tree.Surface(prep), DatePhrase(tree, k, lang), lang, locativeNouns) is not TripleRelation modifierRelation) continue;
                        outTriples.Add(new DepTriple(tree.Phrase(head), modifierRelation, "", DatePhrase(tree, k, lang), null, false, false, null,
                            FactTense.Unknown, null, null, false, default, false, false));
                        // A number modifier adds a second triple carrying the count, such as
                        // "nearly 3 miles". A found hedge is also emitted on its own as an Attr of
                        // the head.
                        if (tree.FirstChild(k, "nummod") is int num)
                        {
                            string? hedge = QuantityHedgeOf(tree, num, lang) ?? DegreeHedgeAroundNumeral(tree, num, k, lang);
                            string quantity = hedge is null
                                ? tree.Surface(num) + " " + DatePhrase(tree, k, lang)
                                : $"{hedge} {tree.Surface(num)} {DatePhrase(tree, k, lang)}";
                            outTriples.Add(new DepTriple(tree.Phrase(head), modifierRelation, "", quantity, null, false, false, null,
                                FactTense.Unknown, null, null, false, default, false, false));
                            if (hedge is not null)
                                outTriples.Add(new DepTriple(tree.Phrase(head), TripleRelation.Attr, "", hedge, null, false, false, null,
                                    FactTense.Unknown, null, null, false, default, false, false));
                        }
                    }
                }
            }
            else if (rel == Appos && tree.FirstChild(d, Case) is null)
            {
                foreach (int r in tree.Conjuncts(d))
                {
                    if (tree.Upos(r) != "NOUN" || tree.FirstChild(r, Case) is not null) continue;
                    string apposition = tree.Phrase(r);
                    if (!lang.IsNumericOrTemporalSurface(apposition))
                        outTriples.Add(new DepTriple(tree.Phrase(head), TripleRelation.IsA, "", apposition, null, false, false, null,
                            FactTense.Unknown, null, null, false, default, false, false));
                }
            }
        }

        // The salient set limits which amod adjectives become facts. Adjectives on other nouns
        // pass only if they are ordinals or truth qualifiers.
        HashSet<int> salient = SalientNouns(tree, n);
        for (int t = 1; t <= n; t++)
        {
            if (tree.RelationOf(t) != Amod || tree.Upos(t) != "ADJ") continue;
            int noun = tree.HeadOf(t);
            // An adjective that MisparsedCopularSubject already returns for this noun is not
            // reported again as an attribute.
            if (MisparsedCopularSubject(tree, noun) == t) continue;
            if (noun < 1 || tree.Upos(noun) is not ("NOUN" or "PROPN")) continue;
            string adjective = tree.Surface(t);
            if (!salient.Contains(noun) && !lang.IsOrdinal(adjective) && !lang.IsTruthQualifier(adjective)) continue;
            if (DegreeHedgeOf(tree, t, lang) is string hedge)
                adjective = hedge + " " + adjective;
            outTriples.Add(new DepTriple(tree.Phrase(noun), TripleRelation.Attr, "", adjective, null, false, false, null,
                FactTense.Unknown, null, null, false, default, false, false));
        }
        for (int m = 1; m <= n; m++)
        {
            if (Base(tree.RelationOf(m)) != Advmod || tree.Upos(m) is not ("ADV" or "ADJ")) continue;
            string qualifier = tree.Surface(m).ToLowerInvariant();
            if (!lang.IsTruthQualifier(qualifier)) continue;
            int host = tree.HeadOf(m);
            if (host < 1) continue;
            int target = host;
            // A qualifier on a numeral is moved to the noun the numeral counts.
            if (tree.Upos(host) == "NUM")
                target = NumeralHostNoun(tree, host);
            else if (tree.Upos(host) == "ADJ")
            {
                // Degree hedges on adjectives are skipped because DegreeHedgeOf in the amod pass
                // already puts them in front of the adjective.
                if (IsDegreeHedgeToken(qualifier)) continue;
                int adjectiveHead = tree.HeadOf(host);
                if (adjectiveHead < 1 || tree.Upos(adjectiveHead) is not ("NOUN" or "PROPN")) continue;
                target = adjectiveHead;
            }
            if (tree.Upos(target) is "NOUN" or "PROPN")
                outTriples.Add(new DepTriple(tree.Phrase(target), TripleRelation.Attr, "", qualifier, null, false, false, null,
                    FactTense.Unknown, null, null, false, default, false, false));
        }
    }

    /// <summary>
    /// Returns the language's hedge phrase for the first nmod child of the numeral whose
    /// preposition and word form a quantity hedge. Returns null when none does.
    /// </summary>
    private static string? QuantityHedgeOf(DependencyTree tree, int num, ILanguage lang)
    {
        foreach (var (child, rel) in tree.Children(num))
        {
            if (Base(rel) != Nmod) continue;
            if (tree.FirstChild(child, Case) is int prep
                && lang.QuantityHedgePhrase(tree.Surface(prep), tree.Surface(child)) is string hedge)
                return hedge;
        }
        return null;
    }

    /// <summary>
    /// Returns only "almost" or "nearly", and only when the language also lists the word as a truth
    /// qualifier. Other adverbs are ignored.
    /// </summary>
    private static string? DegreeHedgeOf(DependencyTree tree, int head, ILanguage lang)
    {
        foreach (var (child, rel) in tree.Children(head))
        {
            if (Base(rel) != Advmod) continue;
            string surface = tree.Surface(child).ToLowerInvariant();
            if (lang.IsTruthQualifier(surface) && IsDegreeHedgeToken(surface))
                return surface;
        }
        return null;
    }

    /// <summary>
    /// Looks first on the numeral, then on its host noun, then on compound, flat or nummod parts of
    /// the numeral and their children. The first hit wins.
    /// </summary>
    private static string? DegreeHedgeAroundNumeral(DependencyTree tree, int num, int host, ILanguage lang)
    {
        if (DegreeHedgeOf(tree, num, lang) is string onNumeral) return onNumeral;
        if (DegreeHedgeOf(tree, host, lang) is string onHost) return onHost;
        foreach (var (child, rel) in tree.Children(num))
        {
            if (Base(rel) is not ("compound" or Flat or "nummod")) continue;
            if (DegreeHedgeOf(tree, child, lang) is string onPart) return onPart;
            foreach (var (grand, grandRel) in tree.Children(child))
            {
                if (Base(grandRel) is not ("compound" or Flat or "nummod" or Advmod)) continue;
                string surface = tree.Surface(grand).ToLowerInvariant();
                if (lang.IsTruthQualifier(surface) && IsDegreeHedgeToken(surface)) return surface;
                if (DegreeHedgeOf(tree, grand, lang) is string nested) return nested;
            }
        }
        return null;
    }

    /// <summary>
    /// Climbs through at most six numeral heads to reach a noun. Example: "two hundred people" goes
    /// from two to hundred to people. With no noun found, it stops at the last numeral reached.
    /// </summary>
    private static int NumeralHostNoun(DependencyTree tree, int num)
    {
        int current = num;
        for (int step = 0; step < 6; step++)
        {
            int head = tree.HeadOf(current);
            if (head < 1) return current;
            if (tree.Upos(head) is "NOUN" or "PROPN") return head;
            if (tree.Upos(head) == "NUM")
                current = head;
            else
                return current;
        }
        return current;
    }

    private static bool IsDegreeHedgeToken(string lower) => lower is "almost" or "nearly";

    internal static IEnumerable<string> OrdinalAmodsOf(DependencyTree tree, int comp, ILanguage lang)
    {
        foreach (var (child, rel) in tree.Children(comp))
        {
            if (Base(rel) != Amod || tree.Upos(child) != "ADJ") continue;
            string surface = tree.Surface(child);
            if (lang.IsOrdinal(surface))
                yield return surface;
        }
    }

    /// <summary>
    /// A complement matches when its lowercase form is in the set, or when it and a quote contain
    /// one another. Quotes shorter than two characters are ignored in the substring test. An empty
    /// or null set never matches.
    /// </summary>
    private static bool IsFigurativeQuotedComplement(string complement, IReadOnlySet<string>? figurativeQuotes)
    {
        if (figurativeQuotes is null || figurativeQuotes.Count == 0) return false;
        string lower = complement.ToLowerInvariant();
        if (figurativeQuotes.Contains(lower)) return true;
        foreach (string quote in figurativeQuotes)
        {
            if (quote.Length < 2) continue;
            if (lower.Contains(quote, StringComparison.Ordinal) || quote.Contains(lower, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Salient nouns are core arguments and appositions, obliques that follow their verb head, and
    /// copular predicates, each with its conjuncts.
    /// </summary>
    private static HashSet<int> SalientNouns(DependencyTree tree, int n)
    {
        HashSet<int> salient = new();
        for (int i = 1; i <= n; i++)
        {
            switch (Base(tree.RelationOf(i)))
            {
                case Nsubj:
                case "csubj":
                case Obj:
                case Iobj:
                case Appos:
                    foreach (int conjunct in tree.Conjuncts(i))
                        salient.Add(conjunct);
                    break;
                case Obl:
                    int head = tree.HeadOf(i);
                    if (head >= 1 && tree.Upos(head) == "VERB" && i > head)
                        foreach (int conjunct in tree.Conjuncts(i))
                            salient.Add(conjunct);
                    break;
            }
        }
        for (int i = 1; i <= n; i++)
        {
            if (tree.FirstChild(i, Cop) is not null)
                foreach (int conjunct in tree.Conjuncts(i))
                    salient.Add(conjunct);
        }
        return salient;
    }

    /// <summary>
    /// Borrows a subject for conj, xcomp and advcl verbs, climbing at most a few levels. A conj
    /// verb first takes the nearest earlier sibling's subject. Otherwise the head's own subject is
    /// used, or the search climbs from the head.
    /// </summary>
    private static int? ResolveSharedSubject(DependencyTree tree, int verb, int depth)
    {
        if (depth > 6 || Base(tree.RelationOf(verb)) is not (Conj or Xcomp or Advcl)) return null;
        int head = tree.HeadOf(verb);
        if (head < 1) return null;
        if (Base(tree.RelationOf(verb)) == Conj && SiblingConjunctSubject(tree, head, verb) is int sibling)
            return sibling;
        return tree.FirstChild(head, Nsubj) ?? tree.FirstChild(head, "csubj") ?? ResolveSharedSubject(tree, head, depth + 1);
    }

    /// <summary>
    /// Among conjunct verbs before the given verb, takes the subject of the latest one that has a
    /// subject. Example: in "X sang and Y danced and laughed", "laughed" gets Y.
    /// </summary>
    private static int? SiblingConjunctSubject(DependencyTree tree, int head, int verb)
    {
        int latest = 0;
        int? subject = null;
        foreach (var (child, rel) in tree.Children(head))
        {
            if (child >= verb || Base(rel) != Conj || tree.Upos(child) != "VERB") continue;
            if ((tree.FirstChild(child, Nsubj) ?? tree.FirstChild(child, "csubj")) is int s && child > latest)
            {
                latest = child;
                subject = s;
            }
        }
        return subject;
    }

    /// <summary>
    /// For a common-noun agent followed by a caseless proper-name appos or nmod, as in "by the
    /// author N", the name's conjuncts become the agents. Otherwise the agent's own conjuncts are
    /// used.
    /// </summary>
    internal static List<int> AgentHeadTokens(DependencyTree tree, int agent)
    {
        if (tree.Upos(agent) == "NOUN")
        {
            foreach (var (child, rel) in tree.Children(agent))
            {
                if ((Base(rel) is Appos or Nmod) && tree.Upos(child) == "PROPN"
                    && tree.FirstChild(child, Case) is null && child >= agent)
                    return tree.Conjuncts(child);
            }
        }
        return tree.Conjuncts(agent);
    }

    /// <summary>
    /// Returns the first obl child marked by a passive-agent preposition whose date phrase is not
    /// temporal. This keeps a time phrase after the same preposition from being taken as the agent.
    /// </summary>
    internal static int? ByAgent(DependencyTree tree, int verb, ILanguage lang)
    {
        foreach (var (child, rel) in tree.Children(verb))
        {
            if (Base(rel) != Obl) continue;
            if (tree.FirstChild(child, Case) is int prep && lang.IsPassiveAgentMarker(tree.Surface(prep))
                && !lang.IsTemporalSurface(DatePhrase(tree, child, lang)))
                return child;
        }
        return null;
    }

    /// <summary>
    /// Copular clauses are reported as Passive for this cue, along with true passives.
    /// </summary>
    internal static ClauseVoice CueClauseVoice(DependencyTree tree, int verb, ILanguage lang)
    {
        if (IsPassiveVoice(tree, verb, lang) || tree.FirstChild(verb, Cop) is not null)
            return ClauseVoice.Passive;
        return ClauseVoice.Active;
    }

    /// <summary>
    /// Passive when the verb is a participle modifying a noun, has a passive subject, or has a
    /// copula auxiliary that is either labelled aux:pass or paired with a past participle.
    /// </summary>
    internal static bool IsPassiveVoice(DependencyTree tree, int verb, ILanguage lang)
    {
        if (tree.RelationOf(verb) == Acl && lang.IsPastParticiple(tree.Surface(verb))) return true;
        foreach (var (child, rel) in tree.Children(verb))
        {
            if (rel == "nsubj:pass") return true;
            if (Base(rel) == Aux && lang.CopulaVerbs.Contains(tree.Surface(child))
                && (rel == "aux:pass" || lang.IsPastParticiple(tree.Surface(verb)))) return true;
        }
        return false;
    }

    /// <summary>
    /// A passive subject wins at once. Otherwise the last plain nsubj child is returned, or null
    /// when there is neither.
    /// </summary>
    internal static int? PassiveSubject(DependencyTree tree, int verb)
    {
        int? subject = null;
        foreach (var (child, rel) in tree.Children(verb))
        {
            if (rel == "nsubj:pass") return child;
            if (rel == Nsubj) subject = child;
        }
        return subject;
    }

    /// <summary>
    /// Strips the subtype: "nsubj:pass" gives "nsubj", and "obl" is returned unchanged.
    /// </summary>
    private static string Base(string rel)
    {
        int colon = rel.IndexOf(':');
        return colon >= 0 ? rel.Substring(0, colon) : rel;
    }

    /// <summary>
    /// Hedged when an auxiliary, copula or adverb child is an epistemic hedge. An xcomp with no
    /// hedge of its own inherits its governor's, a few levels deep at most.
    /// </summary>
    internal static bool ClauseHedged(DependencyTree tree, int head, ILanguage lang, int depth = 0)
    {
        foreach (var (child, rel) in tree.Children(head))
            if (Base(rel) is Aux or Cop or Advmod && lang.IsEpistemicHedge(tree.Surface(child)))
                return true;
        if (Base(tree.RelationOf(head)) == Xcomp && tree.HeadOf(head) >= 1 && depth < 6)
            return ClauseHedged(tree, tree.HeadOf(head), lang, depth + 1);
        return false;
    }

    /// <summary>
    /// Uses the earliest auxiliary or copula child, else the governor of an xcomp, else the verb
    /// itself. Modals give NonPast, and forms whose past equals their base give Unknown. A form
    /// that PastTense changes is NonPast; one it leaves unchanged is Past.
    /// </summary>
    internal static FactTense ClauseTense(DependencyTree tree, int head, ILanguage lang, int depth = 0)
    {
        int first = -1;
        foreach (var (child, rel) in tree.Children(head))
        {
            if (Base(rel) is Aux or Cop && (first < 0 || child < first))
                first = child;
        }
        if (first < 0)
        {
            if (Base(tree.RelationOf(head)) == Xcomp && tree.HeadOf(head) >= 1 && depth < 6)
                return ClauseTense(tree, tree.HeadOf(head), lang, depth + 1);
            if (tree.Upos(head) != "VERB") return FactTense.Unknown;
            first = head;
        }
        string surface = tree.Surface(first);
        if (surface.Length == 0) return FactTense.Unknown;
        if (lang.IsModalAux(surface)) return FactTense.NonPast;
        if (lang.PastFormCoincidesWithBase(surface)) return FactTense.Unknown;
        if (!string.Equals(lang.PastTense(surface), surface, StringComparison.OrdinalIgnoreCase)) return FactTense.NonPast;
        return FactTense.Past;
    }

    /// <summary>
    /// For a non-ordinal, non-superlative adjective, takes the earliest following obl or nmod child
    /// that has a case marker. It adds that child's subtree without coordination tokens, sorts the
    /// tokens, and keeps lowercased words that start with a letter or digit. "afraid of dogs and
    /// cats" gives "afraid of dogs"; a single word gives null.
    /// </summary>
    internal static string? PredicateComplementOf(DependencyTree tree, int comp, ILanguage lang, Func<string, bool>? isKnownWord)
    {
        if (tree.Upos(comp) != "ADJ") return null;
        string surface = tree.Surface(comp);
        if (lang.IsOrdinal(surface) || lang.IsSuperlative(surface, isKnownWord ?? (_ => false))) return null;
        HashSet<int> coordination = new();
        for (int i = 1; i <= tree.Count; i++)
            if (Base(tree.RelationOf(i)) is Conj or Cc)
                coordination.Add(i);
        int first = -1;
        foreach (var (child, rel) in tree.Children(comp))
        {
            if (child <= comp || coordination.Contains(child) || Base(rel) is not (Obl or Nmod)) continue;
            bool hasCase = tree.Children(child).Any(grand => Base(grand.Item2) == Case);
            if (hasCase && (first < 0 || child < first))
                first = child;
        }
        if (first < 0) return null;
        List<int> span = new() { comp };
        CollectSubtree(tree, first, coordination, span);
        if (span.Count == 1) return null;
        span.Sort();
        List<string> words = new(span.Count);
        foreach (int i in span)
        {
            string word = tree.Surface(i);
            if (word.Length > 0 && char.IsLetterOrDigit(word[0]))
                words.Add(word.ToLowerInvariant());
        }
        return words.Count <= 1 ? null : string.Join(' ', words);
    }

    /// <summary>
    /// When an ordinal or superlative amod is present, returns the complement's subtree, lowercased
    /// and in order, without its det, conj and cc branches. "the first president" gives "first
    /// president". Returns null otherwise.
    /// </summary>
    internal static string? DiscriminatingComplement(DependencyTree tree, int comp, ILanguage lang, Func<string, bool>? isKnownWord)
    {
        bool discriminated = false;
        foreach (var (child, rel) in tree.Children(comp))
        {
            if (Base(rel) != Amod) continue;
            string modifier = tree.Surface(child);
            if (lang.IsOrdinal(modifier) || lang.IsSuperlative(modifier, isKnownWord ?? (_ => false)))
            {
                discriminated = true;
                break;
            }
        }
        if (!discriminated) return null;
        HashSet<int> drop = new();
        foreach (var (child, rel) in tree.Children(comp))
            if (Base(rel) is Det or Conj or Cc)
                drop.Add(child);
        List<int> span = new();
        CollectSubtree(tree, comp, drop, span);
        span.Sort();
        return string.Join(' ', span.Select(i => tree.Surface(i).ToLowerInvariant()));
    }

    /// <summary>
    /// Pre-order recursion that leaves out any token in drop together with its whole subtree.
    /// </summary>
    private static void CollectSubtree(DependencyTree tree, int head, HashSet<int> drop, List<int> output)
    {
        if (drop.Contains(head)) return;
        output.Add(head);
        foreach (var (child, _) in tree.Children(head))
            CollectSubtree(tree, child, drop, output);
    }

    /// <summary>
    /// Only advcl heads are considered. The first mark that the language classifies as neither
    /// default nor Other is returned as the introducer.
    /// </summary>
    internal static string? ClauseIntroducer(DependencyTree tree, int head, ILanguage lang)
    {
        if (Base(tree.RelationOf(head)) != Advcl) return null;
        foreach (int mark in tree.ChildrenWith(head, Mark))
        {
            string surface = tree.Surface(mark);
            SubordKind kind = lang.ClassifySubordinator(surface);
            if (kind != default(SubordKind) && kind != SubordKind.Other)
                return surface;
        }
        return null;
    }

    /// <summary>
    /// Negated when an adverb or determiner child is a negator, an auxiliary or copula ends in
    /// "n't", or an adverb under an auxiliary or copula is a negator. A negation-cancelling
    /// particle right after the negator voids it.
    /// </summary>
    internal static bool ClauseIsNegated(DependencyTree tree, int head, ILanguage lang)
    {
        foreach (var (child, rel) in tree.Children(head))
        {
            string baseRel = Base(rel);
            if (baseRel is Advmod or Det && IsNegator(tree.Surface(child), lang) && !FocusCancelled(tree, child, lang))
                return true;
            if (baseRel is Aux or Cop)
            {
                if (tree.Surface(child).EndsWith("n't", StringComparison.Ordinal) && !FocusCancelled(tree, child, lang))
                    return true;
                foreach (var (grand, grandRel) in tree.Children(child))
                    if (Base(grandRel) == Advmod && IsNegator(tree.Surface(grand), lang) && !FocusCancelled(tree, grand, lang))
                        return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Checks only the token right after the negator, and guards against the end of the sentence.
    /// </summary>
    private static bool FocusCancelled(DependencyTree tree, int negator, ILanguage lang) =>
        negator + 1 <= tree.Count && lang.IsNegationCancellingFocusParticle(tree.Surface(negator + 1));

    /// <summary>
    /// Returns the lowest token index among adversative cc words on any conjunct of the head, or
    /// null.
    /// </summary>
    internal static int? AdversativeCoordinatorOf(DependencyTree tree, int head, ILanguage lang)
    {
        int? earliest = null;
        foreach (int conjunct in tree.Conjuncts(head))
        {
            foreach (int cc in tree.ChildrenWith(conjunct, Cc))
            {
                if (!lang.IsAdversativeCoordinator(tree.Surface(cc))) continue;
                if (earliest is int current && cc >= current) continue;
                earliest = cc;
            }
        }
        return earliest;
    }

    /// <summary>
    /// A word ending in "n't", or one exactly equal to a listed marker (case-sensitive), is a
    /// negator.
    /// </summary>
    private static bool IsNegator(string surface, ILanguage lang)
    {
        if (surface.EndsWith("n't", StringComparison.Ordinal)) return true;
        foreach (string marker in lang.NegationMarkers)
            if (string.Equals(surface, marker, StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <summary>
    /// Intransitive actions exclude copula forms, lexicalized gerund nouns and passives, and must
    /// head a clause-level relation such as root, conj or a clausal modifier.
    /// </summary>
    internal static bool IsIntransitiveAction(DependencyTree tree, int verb, string surface, ILanguage lang)
    {
        if (lang.IsCopulaForm(surface) || lang.IsLexicalizedGerundNoun(surface)) return false;
        if (IsPassiveVoice(tree, verb, lang)) return false;
        return Base(tree.RelationOf(verb)) is "root" or Conj or Advcl or Xcomp or "ccomp" or "parataxis" or Acl;
    }

    /// <summary>
    /// Joins the head with its temporal nmod children in token order. Without such children it
    /// falls back to the head's attributive text.
    /// </summary>
    internal static string DatePhrase(DependencyTree tree, int head, ILanguage lang)
    {
        SortedSet<int> tokens = new() { head };
        foreach (var (child, rel) in tree.Children(head))
            if (Base(rel) == Nmod && lang.IsTemporalSurface(tree.Surface(child)))
                tokens.Add(child);
        if (tokens.Count != 1)
            return string.Join(' ', tokens.Select(i => tree.Surface(i)));
        return tree.AttributiveHead(head);
    }

    /// <summary>
    /// Appends the first noun-complement prepositional nmod to the object's noun phrase, as in
    /// "phrase of complement". Otherwise returns the bare phrase.
    /// </summary>
    internal static string NotabilityObjectPhrase(DependencyTree tree, int ob, ILanguage lang)
    {
        string phrase = tree.NounPhrase(ob);
        foreach (var (child, rel) in tree.Children(ob))
        {
            if (Base(rel) != Nmod) continue;
            if (tree.FirstChild(child, Case) is int prep && lang.IsNounComplementPreposition(tree.Surface(prep)))
                return $"{phrase} {tree.Surface(prep)} {tree.NounPhrase(child)}";
        }
        return phrase;
    }

    /// <summary>
    /// For a proper-noun object with a proper-noun nmod introduced by an ADP and not temporal,
    /// returns "name prep name". Otherwise returns null.
    /// </summary>
    internal static string? ProperNameContinuation(DependencyTree tree, int ob, ILanguage lang)
    {
        if (tree.Upos(ob) != "PROPN") return null;
        foreach (var (child, rel) in tree.Children(ob))
        {
            if (Base(rel) != Nmod || tree.Upos(child) != "PROPN") continue;
            if (tree.FirstChild(child, Case) is int prep && tree.Upos(prep) == "ADP" && !lang.IsTemporalSurface(tree.Surface(child)))
                return $"{tree.NounPhrase(ob)} {tree.Surface(prep)} {tree.NounPhrase(child)}";
        }
        return null;
    }

    /// <summary>
    /// Numerals and case-marked objects give null. Copula verbs give Attr for adjectives and IsA
    /// for non-numeric nouns, possession verbs give Has, and all other verbs give Did.
    /// </summary>
    internal static TripleRelation? ObjectRelation(DependencyTree tree, ILanguage lang, string verb, int objectHead)
    {
        if (tree.Upos(objectHead) == "NUM") return null;
        if (tree.ChildrenWith(objectHead, Case).Any()) return null;
        if (lang.IsCopulaForm(verb))
        {
            if (tree.Upos(objectHead) == "ADJ") return TripleRelation.Attr;
            return lang.IsNumericOrTemporalSurface(tree.Phrase(objectHead)) ? null : TripleRelation.IsA;
        }
        return lang.IsPossessionVerb(verb) ? TripleRelation.Has : TripleRelation.Did;
    }

    /// <summary>
    /// Gathers the head words of nouns marked by a locative preposition or judged likely place
    /// names, across all parses. The result feeds the locativeNouns parameter of Extract.
    /// </summary>
    public static IReadOnlySet<string> CollectLocativeNouns(IEnumerable<DependencyParse> parses, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(parses);
        ArgumentNullException.ThrowIfNull(lang);
        HashSet<string> nouns = new(StringComparer.Ordinal);
        foreach (DependencyParse parse in parses)
        {
            DependencyTree tree = new(parse);
            for (int i = 1; i <= tree.Count; i++)
            {
                if (tree.Upos(i) is not ("NOUN" or "PROPN")) continue;
                string phrase = tree.Phrase(i);
                bool locativelyMarked = tree.FirstChild(i, Case) is int prep && lang.IsLocativePreposition(tree.Surface(prep));
                if (locativelyMarked || lang.IsLikelyPlaceName(phrase))
                    nouns.Add(lang.HeadWordOf(phrase));
            }
        }
        return nouns;
    }

    /// <summary>
    /// Order matters. Etymological sources return null, temporal objects or prepositions give When,
    /// and locative prepositions give AtLoc. An ambiguous preposition gives AtLoc when its head
    /// word is a known locative noun. Everything else goes through the language's preposition
    /// mapping.
    /// </summary>
    internal static TripleRelation? TypedRelation(string prep, string objectSurface, ILanguage lang, IReadOnlySet<string>? locativeNouns = null)
    {
        if (lang.IsEtymologicalSourcePhrase(objectSurface)) return null;
        if (lang.IsTemporalSurface(objectSurface)) return TripleRelation.When;
        if (lang.IsTemporalPreposition(prep)) return TripleRelation.When;
        if (lang.IsLocativePreposition(prep))
            return lang.IsTemporalSurface(objectSurface) ? TripleRelation.When : TripleRelation.AtLoc;
        if (locativeNouns is { Count: > 0 } && lang.IsAmbiguousLocativePreposition(prep) && locativeNouns.Contains(lang.HeadWordOf(objectSurface)))
            return TripleRelation.AtLoc;
        return lang.PrepositionRelation(prep) switch
        {
            "about" => TripleRelation.About,
            "from" => TripleRelation.From,
            "with" => TripleRelation.With,
            "against" => TripleRelation.Against,
            "for" => TripleRelation.For,
            "to" => TripleRelation.To,
            _ => null,
        };
    }

    /// <summary>
    /// Collects both the full phrase and the noun phrase of each conjunct of a subject determined
    /// by a universal quantifier, so either text can be matched later.
    /// </summary>
    public static IReadOnlySet<string> UniversalSubjectSurfaces(DependencyParse parse, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(parse);
        ArgumentNullException.ThrowIfNull(lang);
        DependencyTree tree = new(parse);
        HashSet<string> surfaces = new(StringComparer.Ordinal);
        for (int i = 1; i <= tree.Count; i++)
        {
            if (Base(tree.RelationOf(i)) != Nsubj) continue;
            if (tree.FirstChild(i, Det) is int det && lang.IsUniversalQuantifier(tree.Surface(det)))
            {
                foreach (int conjunct in tree.Conjuncts(i))
                {
                    surfaces.Add(tree.Phrase(conjunct));
                    surfaces.Add(tree.NounPhrase(conjunct));
                }
            }
        }
        return surfaces;
    }

    /// <summary>
    /// Collects the phrases of subjects that carry a prepositional nmod modifier, in both the full
    /// and the noun-phrase form, for each conjunct.
    /// </summary>
    public static IReadOnlySet<string> ModifiedSubjectSurfaces(DependencyParse parse, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(parse);
        ArgumentNullException.ThrowIfNull(lang);
        DependencyTree tree = new(parse);
        HashSet<string> surfaces = new(StringComparer.Ordinal);
        for (int i = 1; i <= tree.Count; i++)
        {
            if (Base(tree.RelationOf(i)) != Nsubj) continue;
            bool modified = false;
            foreach (var (child, rel) in tree.Children(i))
            {
                if (Base(rel) == Nmod && tree.FirstChild(child, Case) is not null)
                {
                    modified = true;
                    break;
                }
            }
            if (!modified) continue;
            foreach (int conjunct in tree.Conjuncts(i))
            {
                surfaces.Add(tree.Phrase(conjunct));
                surfaces.Add(tree.NounPhrase(conjunct));
            }
        }
        return surfaces;
    }

    /// <summary>
    /// Returns the phrase of the first bare nsubj that is a proper noun. Subtyped subjects such as
    /// nsubj:pass are not matched.
    /// </summary>
    public static string? ProperNounSubject(DependencyParse parse)
    {
        ArgumentNullException.ThrowIfNull(parse);
        DependencyTree tree = new(parse);
        for (int i = 1; i <= tree.Count; i++)
            if (tree.RelationOf(i) == Nsubj && tree.Upos(i) == "PROPN")
                return tree.Phrase(i);
        return null;
    }

    /// <summary>
    /// Uses only the first proper-noun subject and returns the proper-noun members among its
    /// conjuncts. Returns an empty array when there is none.
    /// </summary>
    public static IReadOnlyList<string> ProperNounSubjects(DependencyParse parse)
    {
        ArgumentNullException.ThrowIfNull(parse);
        DependencyTree tree = new(parse);
        for (int i = 1; i <= tree.Count; i++)
        {
            if (tree.RelationOf(i) != Nsubj || tree.Upos(i) != "PROPN") continue;
            List<string> names = new();
            foreach (int conjunct in tree.Conjuncts(i))
                if (tree.Upos(conjunct) == "PROPN")
                    names.Add(tree.Phrase(conjunct));
            return names;
        }
        return Array.Empty<string>();
    }

    /// <summary>
    /// Substitutes the antecedent only for a relative pronoun with a known antecedent. Otherwise it
    /// returns the plain phrase.
    /// </summary>
    internal static string RelOrPhrase(DependencyTree tree, int idx, string? antecedent, ILanguage lang)
    {
        if (antecedent is null || !lang.IsRelativePronoun(tree.Surface(idx)))
            return tree.Phrase(idx);
        return antecedent;
    }

    /// <summary>
    /// A relative pronoun becomes its antecedent. Any other token gets its referent phrase with
    /// truth qualifiers from its subtree put in front.
    /// </summary>
    internal static string RelOrNounPhrase(DependencyTree tree, int idx, string? antecedent, ILanguage lang)
    {
        if (antecedent is not null && lang.IsRelativePronoun(tree.Surface(idx)))
            return antecedent;
        return WithTruthQualifiers(tree, idx, ReferentPhrase(tree, idx, lang), lang);
    }

    /// <summary>
    /// Each qualifier not already present is put in front in turn, so a later qualifier ends up
    /// before an earlier one.
    /// </summary>
    private static string WithTruthQualifiers(DependencyTree tree, int head, string surface, ILanguage lang)
    {
        foreach (string qualifier in TruthQualifiersUnder(tree, head, lang))
            if (!surface.Contains(qualifier, StringComparison.OrdinalIgnoreCase))
                surface = qualifier + " " + surface;
        return surface;
    }

    /// <summary>
    /// Yields adverb truth qualifiers found under the head, descending through nominal modifier
    /// edges only, at most a few levels deep.
    /// </summary>
    private static IEnumerable<string> TruthQualifiersUnder(DependencyTree tree, int head, ILanguage lang, int depth = 0)
    {
        if (depth > 6) yield break;
        foreach (var (child, rel) in tree.Children(head))
        {
            string baseRel = Base(rel);
            string surface = tree.Surface(child).ToLowerInvariant();
            if (baseRel == Advmod && lang.IsTruthQualifier(surface))
                yield return surface;
            if (baseRel is Amod or Nmod or Det or Flat or "nummod" or "compound")
                foreach (string nested in TruthQualifiersUnder(tree, child, lang, depth + 1))
                    yield return nested;
        }
    }

    /// <summary>
    /// Extends a proper-noun subject with the token right after it, but only when that token
    /// precedes the clause head, is tagged PRON, is title-cased in its original form and is not
    /// already in the phrase. This recovers a name part tagged as a pronoun.
    /// </summary>
    internal static string CopularSubjectSurface(DependencyTree tree, int sj, int clauseHead, ILanguage lang)
    {
        string phrase = tree.Phrase(sj);
        if (tree.Upos(sj) != "PROPN") return phrase;
        int limit = clauseHead > sj ? clauseHead : tree.Count + 1;
        if (sj + 1 >= limit) return phrase;
        if (tree.Upos(sj + 1) != "PRON") return phrase;
        if (!IsTitleCasedNameToken(tree.SurfaceOriginal(sj + 1))) return phrase;
        string continuation = tree.Surface(sj + 1);
        if (continuation.Length == 0) return phrase;
        if (phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(part => string.Equals(part, continuation, StringComparison.OrdinalIgnoreCase)))
            return phrase;
        return phrase + " " + continuation;
    }

    /// <summary>
    /// Title-cased means a first letter in upper case and no later upper-case letters: "Will" is
    /// true, "WILL" and "will" are false.
    /// </summary>
    private static bool IsTitleCasedNameToken(string surface)
    {
        if (string.IsNullOrEmpty(surface) || !char.IsLetter(surface[0])) return false;
        if (!char.IsUpper(surface[0])) return false;
        for (int i = 1; i < surface.Length; i++)
            if (char.IsLetter(surface[i]) && char.IsUpper(surface[i]))
                return false;
        return true;
    }

    /// <summary>
    /// A common noun with a proper-name apposition is replaced by the name. A proper noun without
    /// flat parts borrows a partner conjunct's single flat proper noun as a shared surname: "A and
    /// B C" gives "A C" for A.
    /// </summary>
    internal static string ReferentPhrase(DependencyTree tree, int idx, ILanguage lang)
    {
        if (tree.Upos(idx) == "NOUN")
        {
            foreach (var (child, rel) in tree.Children(idx))
                if (Base(rel) == Appos && tree.Upos(child) == "PROPN")
                    return ProperNameSurface(tree, child, lang);
        }
        if (tree.Upos(idx) == "PROPN" && !HasFlatChild(tree, idx))
        {
            int partner = 0;
            foreach (var (child, rel) in tree.Children(idx))
            {
                if (Base(rel) == Conj)
                {
                    partner = child;
                    break;
                }
            }
            if (partner == 0 && Base(tree.RelationOf(idx)) == Conj)
                partner = tree.HeadOf(idx);
            if (partner >= 1 && tree.Upos(partner) == "PROPN")
            {
                int sharedName = 0;
                int flatCount = 0;
                foreach (var (child, rel) in tree.Children(partner))
                {
                    if (Base(rel) == Flat && tree.Upos(child) == "PROPN")
                    {
                        sharedName = child;
                        flatCount++;
                    }
                }
                if (flatCount == 1)
                    return tree.NounPhrase(idx) + " " + tree.Surface(sharedName);
            }
        }
        if (tree.Upos(idx) == "PROPN")
            return ProperNameSurface(tree, idx, lang);
        return tree.NounPhrase(idx);
    }

    /// <summary>
    /// Drops temporal words from proper names. A temporal head with flat name parts keeps only
    /// those parts, and a flat name with a temporal compound keeps its non-temporal tokens.
    /// Otherwise the plain noun phrase is returned.
    /// </summary>
    internal static string ProperNameSurface(DependencyTree tree, int idx, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(lang);
        if (IsTemporalToken(tree.Surface(idx), lang) && HasPropnFlat(tree, idx))
        {
            SortedSet<int> tokens = new();
            foreach (var (child, rel) in tree.Children(idx))
            {
                if (Base(rel) != Flat || tree.Upos(child) != "PROPN") continue;
                tokens.Add(child);
                CollectNpKeepingNonTemporal(tree, child, tokens, lang);
            }
            if (tokens.Count > 0)
                return string.Join(' ', tokens.Select(i => tree.Surface(i)));
        }
        if (HasPropnFlat(tree, idx) && HasTemporalCompound(tree, idx, lang))
        {
            SortedSet<int> tokens = new() { idx };
            CollectNpKeepingNonTemporal(tree, idx, tokens, lang);
            return string.Join(' ', tokens.Select(i => tree.Surface(i)));
        }
        return tree.NounPhrase(idx);
    }

    private static bool IsTemporalToken(string surface, ILanguage lang) =>
        lang.IsTemporalNoun(surface) || lang.IsTemporalSurface(surface);

    /// <summary>
    /// Adds flat, amod and nummod parts and non-temporal compound chains, recursively. An "of" nmod
    /// is kept together with its determiners and case words, and direct determiners and case words
    /// are kept as well.
    /// </summary>
    private static void CollectNpKeepingNonTemporal(DependencyTree tree, int node, SortedSet<int> idxs, ILanguage lang)
    {
        foreach (var (child, rel) in tree.Children(node))
        {
            string baseRel = Base(rel);
            if (baseRel is Flat or Amod or "nummod")
            {
                idxs.Add(child);
                CollectNpKeepingNonTemporal(tree, child, idxs, lang);
            }
            else if (baseRel == "compound")
            {
                if (!IsTemporalToken(tree.Surface(child), lang) && !CompoundChainIsTemporal(tree, child, lang))
                {
                    idxs.Add(child);
                    CollectNpKeepingNonTemporal(tree, child, idxs, lang);
                }
            }
            else
            {
                if (baseRel == Nmod && tree.FirstChild(child, Case) is int prep && tree.Surface(prep) == "of")
                {
                    idxs.Add(child);
                    CollectNpKeepingNonTemporal(tree, child, idxs, lang);
                    foreach (var (grand, grandRel) in tree.Children(child))
                        if (Base(grandRel) is Det or Case)
                            idxs.Add(grand);
                    continue;
                }
                if (baseRel is Det or Case)
                    idxs.Add(child);
            }
        }
    }

    /// <summary>
    /// True when any compound child is temporal itself or leads a compound chain containing a
    /// temporal token.
    /// </summary>
    private static bool HasTemporalCompound(DependencyTree tree, int node, ILanguage lang)
    {
        foreach (var (child, rel) in tree.Children(node))
        {
            if (Base(rel) != "compound") continue;
            if (IsTemporalToken(tree.Surface(child), lang)) return true;
            if (CompoundChainIsTemporal(tree, child, lang)) return true;
        }
        return false;
    }

    /// <summary>
    /// Walks compound and flat descendants and stops at the first temporal token.
    /// </summary>
    private static bool CompoundChainIsTemporal(DependencyTree tree, int node, ILanguage lang)
    {
        if (IsTemporalToken(tree.Surface(node), lang)) return true;
        foreach (var (child, rel) in tree.Children(node))
            if (Base(rel) is "compound" or Flat && CompoundChainIsTemporal(tree, child, lang))
                return true;
        return false;
    }

    /// <summary>
    /// True when a flat child is a proper noun, which marks a multiword name.
    /// </summary>
    private static bool HasPropnFlat(DependencyTree tree, int idx)
    {
        foreach (var (child, rel) in tree.Children(idx))
            if (Base(rel) == Flat && tree.Upos(child) == "PROPN")
                return true;
        return false;
    }

    /// <summary>
    /// Any flat child counts, whatever its tag. ReferentPhrase uses this to skip names that already
    /// have parts.
    /// </summary>
    private static bool HasFlatChild(DependencyTree tree, int idx)
    {
        foreach (var (_, rel) in tree.Children(idx))
            if (Base(rel) == Flat)
                return true;
        return false;
    }
}
