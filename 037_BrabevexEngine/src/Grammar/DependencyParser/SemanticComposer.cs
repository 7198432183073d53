using Brabevex.Engine.Language;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Grammar.DependencyParser;

/// <summary>Which predicates and participants a sentence's dependency graph makes up.</summary>
internal static class SemanticComposer
{
    /// <summary>
    /// Relation labels are compared after Base() strips any ":subtype", so these match
    /// "nsubj:pass", "acl:relcl" and the like.
    /// </summary>
    private const string Nsubj = "nsubj", Csubj = "csubj", Obj = "obj", Iobj = "iobj", Obl = "obl", Cop = "cop",
        Amod = "amod", Nmod = "nmod", Appos = "appos", Case = "case", Acl = "acl", Conj = "conj",
        Xcomp = "xcomp", Advcl = "advcl";

    /// <summary>
    /// Whether a surface is the possessive form of a non-pronoun word. Such a word can parse
    /// UPOS=VERB, but it is not a predicate.
    /// </summary>
    private static bool IsPossessedNoun(string surface, ILanguage lang)
    {
        // An empty or null base means the surface has no possessive form, so it is never treated
        // as a possessed noun.
        var stripped = lang.PossessiveBase(surface);
        return stripped is { Length: > 0 } && lang.Classify(stripped) != OpClass.Pron;
    }

    /// <summary>
    /// Builds the frames. A copular predicate is a relation, not an action: its complements
    /// are kept so the reader can decide how it relates the subject to them.
    /// </summary>
    public static SemGraph Compose(DependencyTree tree, ILanguage lang)
    {
        var graph = new SemGraph();
        var n = tree.Count;

        // Pass 1: predicates and entities, so passes after can attach to their frames.
        for (var i = 1; i <= n; i++)
        {
            // A head with a cop child becomes a copular frame even when it is a noun or adjective.
            // The entity check below still runs, so a noun predicate gets both an event frame and
            // an entity frame.
            if (tree.FirstChild(i, Cop) is { } copIdx)
            {
                var ev = Event(graph, i);
                ev.IsCopula = true;
                // Every conjunct of the head is a candidate complement, so "is tall and strong"
                // gives the frame two complements.
                foreach (var c in tree.Conjuncts(i))
                {
                    // A verb is not a complement — a parse that labels a
                    // gerund's auxiliary as cop must not file the head verb as the predicate's own.
                    if (tree.Upos(c) != "VERB")
                    {
                        ev.Complements.Add(c);
                    }
                }
            }
            else if (tree.Upos(i) == "VERB" && !IsPossessedNoun(tree.Surface(i), lang))
            {
                // A possessive form can parse UPOS=VERB — it is not a predicate.
                Event(graph, i).Verb = tree.Surface(i);
            }

            // This runs independently of the predicate branches, so one index can hold both an
            // event frame and an entity frame.
            if (tree.Upos(i) is "NOUN" or "PROPN" or "PRON")
            {
                Entity(graph, i);
            }
        }

        // Pass 2: attach dependents to whatever their head became. A subject clause
        // ("who walks the dog" as nsubj) is still a subject for our purposes: it names a
        // participant, so it must bind the predicate exactly like an nsubj nounphrase.
        for (var d = 1; d <= n; d++)
        {
            // A head below 1 means the root or no head at all; such a token has nothing to attach
            // to.
            var h = tree.HeadOf(idx: d);
            if (h < 1)
            {
                continue;
            }

            // If no case matches, including when a guard finds no frame for the head, the
            // dependent is dropped silently.
            switch (Base(tree.RelationOf(d)))
            {
                // Conjuncts are added as well, so "cats and dogs sleep" gives the frame two
                // subjects.
                case Nsubj or Csubj when graph.Events.TryGetValue(key: h, out var ev):
                    ev.Subjects.AddRange(collection: tree.Conjuncts(d));
                    break;
                case Obj or Iobj when graph.Events.TryGetValue(key: h, out var ev):
                    ev.Objects.AddRange(collection: tree.Conjuncts(d));
                    break;
                case Obl when graph.Events.TryGetValue(key: h, out var ev):
                    // The preposition may be null here; the reader skips obliques that have none.
                    ev.Obliques.Add((d, CaseOf(tree, d)));
                    break;
                case Amod when tree.Upos(d) == "ADJ" && graph.Entities.TryGetValue(key: h, out var en):
                    en.Amods.Add(item: d);
                    break;
                case Nmod when graph.Entities.TryGetValue(key: h, out var en):
                    en.Nmods.Add((d, CaseOf(tree, d)));
                    break;
                case Appos when graph.Entities.TryGetValue(key: h, out var en):
                    en.Appositions.AddRange(collection: tree.Conjuncts(d));
                    break;
            }
        }

        // A subject may belong to a predicate it does not attach to: "who walks the dog"
        // heads a relative clause, and the subject is the antecedent noun.
        foreach (var ev in graph.Events.Values)
        {
            // The acl head must itself have a head; only then does the clause's noun become the
            // antecedent.
            if (Base(tree.RelationOf(ev.Head)) == Acl && tree.HeadOf(idx: ev.Head) >= 1)
            {
                ev.Antecedent = tree.HeadOf(idx: ev.Head);
            }
        }

        // A predicate with no subject of its own borrows the one its clause is bound to.
        // Coordinated predicates share their subject — "cats sleep and play" says the cats
        // play too — and raised ones ("I want to eat", "Mary persuaded the team to
        // win") are controlled from above even though no nsubj reaches them.
        foreach (var ev in graph.Events.Values)
        {
            // This must run after pass 2. Only a frame that got no subject there borrows one, so
            // an explicit subject is never overridden.
            if (ev.Subjects.Count == 0 && BoundSubject(tree, verb: ev.Head, depth: 0) is { } s)
            {
                ev.Subjects.AddRange(collection: tree.Conjuncts(s));
            }
        }

        return graph;
    }

    /// <summary>The clause a verb belongs to, from whichever control relation binds it.</summary>
    private static int? BoundSubject(DependencyTree tree, int verb, int depth)
    {
        // The upward walk gives up after five levels (depth 0 to 4) and returns null instead of
        // climbing further.
        if (depth > 4)
        {
            return null;
        }

        var h = tree.HeadOf(idx: verb);
        if (h < 1)
        {
            return null;
        }

        // For xcomp, the controller's object wins over its subject. In "Mary persuaded the team to
        // win" the one who wins is the team, not Mary.
        return Base(tree.RelationOf(verb)) switch
        {
            // conj / advcl only: never "parataxis" — that's direct speech ("Mary said, "Alice is
            // nice.""), where a higher clause owns the subject and a lower one owns the actual
            // statement; letting it through turned that statement into the speaker's own.
            Conj or Advcl => tree.FirstChild(h, Nsubj) ?? BoundSubject(tree, h, depth: depth + 1),
            Xcomp => tree.FirstChild(h, Obj) is { } obj ? obj : tree.FirstChild(h, Nsubj) is { } raised
                ? raised
                : BoundSubject(tree, h, depth: depth + 1),
            Acl => h,
            _ => null,
        };
    }

    /// <summary>
    /// Get-or-create keyed by head index, so repeat calls for one head return the same frame.
    /// </summary>
    private static EntityFrame Entity(SemGraph g, int h) =>
        g.Entities.TryGetValue(h, out var e) ? e : g.Entities[h] = new EntityFrame { Head = h };

    private static EventFrame Event(SemGraph g, int h) =>
        g.Events.TryGetValue(h, out var e) ? e : g.Events[h] = new EventFrame { Head = h };

    /// <summary>The preposition a prepositional dependent carries, if it does.</summary>
    private static string? CaseOf(DependencyTree tree, int d) =>
        tree.FirstChild(head: d, Case) is { } c ? tree.Surface(idx: c) : null;

    /// <summary>"acl" from relation "acl:relcl": the colon names a subtype.</summary>
    private static string Base(string rel)
    {
        var colon = rel.IndexOf(':');
        // "acl:relcl" gives "acl"; a label with no colon is returned whole.
        return colon < 0 ? rel : rel[..colon];
    }
}
