using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Grammar.DependencyParser;

/// <summary>Which triples a frame graph supports, decided by what each word actually is.</summary>
internal static class SemanticReader
{
    /// <summary>
    /// Below this many corpus co-occurrences a verb and the preposition after it are not
    /// read as a phrasal verb.
    /// </summary>
    private const ulong MinParticleCount = 4;

    /// <summary>
    /// And below this share of the pair's count.
    /// </summary>
    private const double MinParticleProb = 0.06;

    /// <summary>
    /// Reads every frame in the graph into triples. An entity's qualities are read only when it
    /// is salient: a subject, object or complement of some predicate.
    /// </summary>
    public static void Read(SemGraph g, DependencyTree tree, SemanticContext ctx, List<DepTriple> outTriples)
    {
        var lang = ctx.Lang;
        // Objects and complements count too. The set is complete before any entity is read, so
        // salience does not depend on frame order.
        var subjects = new HashSet<int>();
        foreach (var ev in g.Events.Values)
        {
            subjects.UnionWith(other: ev.Subjects);
            subjects.UnionWith(other: ev.Objects);
            subjects.UnionWith(other: ev.Complements);
        }

        foreach (var ev in g.Events.Values)
        {
            ReadEvent(ev, tree, ctx, lang, outTriples);
        }

        foreach (var en in g.Entities.Values)
        {
            ReadEntity(en, tree, lang, salient: subjects.Contains(item: en.Head), outTriples, ctx.LocativeNouns);
        }
    }

    private static void ReadEvent(EventFrame ev, DependencyTree tree, SemanticContext ctx, ILanguage lang,
        List<DepTriple> outTriples)
    {
        // A frame with no subject, even after borrowing, yields no triples at all, including for
        // its objects and obliques.
        if (ev.Subjects.Count == 0)
        {
            return;
        }

        // The antecedent phrase lets Subj/SubjNP replace a relative pronoun such as "who" with the
        // noun the clause modifies.
        var antecedent = ev.Antecedent is { } a ? tree.Phrase(head: a) : null;

        // A copula's verb carries no dictionary form to be an edge relation — the facts it
        // yields are the predicate it completes.
        if (ev.IsCopula)
        {
            foreach (var c in ev.Complements)
            {
                if (CaseOf(tree, d: c) is { } prep)
                {
                    // "fish is beside the river": a spatial complement is a fact to
                    // read, not a predicate to equate with the subject.
                    var loc = tree.AttributiveHead(head: c);
                    if (DependencyClauseExtractor.TypedRelation(prep, loc, lang, locativeNouns: ctx.LocativeNouns) is { } typed)
                    {
                        foreach (var s in ev.Subjects)
                        {
                            outTriples.Add(item: new DepTriple(Subj(tree, idx: s, antecedent, lang), typed, "", Object: loc));
                        }
                    }

                    // A prepositional complement with no typed relation is dropped. It is never
                    // read as Attr or IsA.
                    continue;
                }

                var cp = tree.Phrase(head: c);
                // An adjective complement ascribes a quality; any other complement classifies the subject.
                var rel = tree.Upos(c) == "ADJ" ? TripleRelation.Attr : TripleRelation.IsA;
                // Only IsA is filtered. An adjective complement is kept even when it looks
                // numeric.
                if (rel == TripleRelation.IsA && lang.IsNumericOrTemporalSurface(cp))
                {
                    // "sep 15 is a temperature" and "basis was 30oc" are measurements,
                    // not classifications.
                    continue;
                }

                foreach (var s in ev.Subjects)
                {
                    outTriples.Add(item: new DepTriple(Subj(tree, idx: s, antecedent, lang), rel, "", Object: cp));
                }
            }

            return;
        }

        foreach (var o in ev.Objects)
        {
            if (DependencyClauseExtractor.ObjectRelation(tree, lang, verb: ev.Verb, objectHead: o) is not { } rel)
            {
                continue;
            }

            // Only Did puts the verb into the middle field; every other object relation leaves it
            // empty.
            var obj = rel == TripleRelation.Did ? ev.Verb : "";
            // For these relations a proper-name object keeps its whole name.
            var prop = rel is TripleRelation.Has or TripleRelation.How ? DependencyClauseExtractor.ProperNameContinuation(tree, o, lang) : null;
            var text = prop ?? SubjNP(tree, idx: o, antecedent, lang);
            foreach (var s in ev.Subjects)
            {
                outTriples.Add(item: new DepTriple(SubjNP(tree, idx: s, antecedent, lang), rel, obj, text));
            }
        }

        foreach (var (o, prep) in ev.Obliques)
        {
            // An oblique without a case marker has no preposition to type or pair with the verb.
            if (prep is null)
            {
                continue;
            }

            var loc = tree.AttributiveHead(head: o);

            if (DependencyClauseExtractor.TypedRelation(prep, loc, lang, ctx.LocativeNouns) is { } typed)
            {
                foreach (var s in ev.Subjects)
                {
                    outTriples.Add(item: new DepTriple(Subj(tree, idx: s, antecedent, lang), typed, "", Object: loc));
                }
            }
            else if (IsParticle(ev.Verb, prep, ctx))
            {
                foreach (var s in ev.Subjects)
                {
                    outTriples.Add(item: new DepTriple(Subj(tree, idx: s, antecedent, lang), TripleRelation.How, $"{ev.Verb} {prep}", Object: loc));
                }
            }
        }
    }

    private static void ReadEntity(EntityFrame en, DependencyTree tree, ILanguage lang, bool salient,
        List<DepTriple> outTriples, IReadOnlySet<string>? locativeNouns = null)
    {
        var head = tree.Phrase(head: en.Head);
        foreach (var (d, prep) in en.Nmods)
        {
            // Ownership is read whether or not the entity is salient. Only the prepositional
            // relations below need salience.
            if (IsPossessive(tree, d: d) || tree.Upos(d) == "PRON")
            {
                // "engine (of car)" / "fish (his mouth)": ownership, whatever the noun is.
                outTriples.Add(item: new DepTriple(tree.Phrase(head: d), TripleRelation.Has, "", Object: head));
            }
            else if (salient && prep is not null)
            {
                var loc = tree.AttributiveHead(head: d);
                if (DependencyClauseExtractor.TypedRelation(prep, loc, lang, locativeNouns: locativeNouns) is { } relation)
                {
                    outTriples.Add(item: new DepTriple(head, relation, "", Object: loc));
                }
            }
        }

        // Qualities and appositions are only read for an entity that takes part in a predicate.
        if (!salient)
        {
            return;
        }

        foreach (var m in en.Amods)
        {
            outTriples.Add(item: new DepTriple(head, TripleRelation.Attr, "", Object: tree.Surface(idx: m)));
        }

        // An appositive noun classifies the entity it stands beside.
        foreach (var a in en.Appositions)
        {
            var text = tree.Phrase(head: a);
            if (tree.Upos(a) == "NOUN" && !lang.IsNumericOrTemporalSurface(text))
            {
                outTriples.Add(item: new DepTriple(head, TripleRelation.IsA, "", Object: text));
            }
        }
    }

    /// <summary>
    /// A subject's text, with a relative pronoun standing for the clause's antecedent.
    /// </summary>
    private static string Subj(DependencyTree tree, int idx, string? antecedent, ILanguage lang) =>
        DependencyClauseExtractor.RelOrPhrase(tree, idx: idx, antecedent, lang);

    private static string SubjNP(DependencyTree tree, int idx, string? antecedent, ILanguage lang) =>
        DependencyClauseExtractor.RelOrNounPhrase(tree, idx: idx, antecedent, lang);

    private static bool IsPossessive(DependencyTree tree, int d) =>
        tree.ChildrenWith(head: d, rel: "case").Any(predicate: c => tree.Upos(idx: c) == "PART");

    private static string? CaseOf(DependencyTree tree, int d) =>
        tree.FirstChild(head: d, "case") is { } c ? tree.Surface(idx: c) : null;

    /// <summary>
    /// Whether the verb and the preposition after it co-occur often enough in the word-pair
    /// statistics to be read as a phrasal verb.
    /// </summary>
    private static bool IsParticle(string verb, string prep, SemanticContext ctx)
    {
        // A frame with no verb surface (ev.Verb empty) or an empty oracle never reads a particle.
        if (ctx.Oracle.IsEmpty || verb.Length == 0) return false;
        var v = TokenId.From(ctx.Vocab.Intern(verb), 0);
        var p = TokenId.From(ctx.Vocab.Intern(prep), 0);
        // Both thresholds must hold: at least 4 co-occurrences, and at least 0.06 of the pair's
        // count.
        return ctx.Oracle.Collocates(v, p, MinParticleCount, MinParticleProb);
    }
}
