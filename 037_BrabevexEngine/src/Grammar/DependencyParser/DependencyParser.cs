using System.Collections.Generic;
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Grammar.DependencyParser;
/// <summary>
/// Per-clause extraction result. The fields are the IE parser's native vocabulary
/// — what a downstream consumer (commit gate, walker, policy) actually wants.
/// </summary>
/// <param name="Subject">Head of the clause's subject NP. `null` when no subject
/// is present (e.g. raising predicates, subject-less participials); the renderer
/// substitutes the substrate's 'they' anchor for display.</param>
/// <param name="Relation">IE relation classification — the closed
/// <see cref="TripleRelation"/> vocabulary.</param>
/// <param name="Verb">Head verb of the clause. For copular triples this is
/// typically the bare copula ("is"); for material triples it is a content verb.</param>
/// <param name="Object">Head of the triple's target span. For IsA this is
/// the class term ("dog" in "A dog runs"). `null` for unary clauses
/// (MayKnow / Intransitive / Purpose) that don't carry an object.</param>
/// <param name="EventCue">For MayKnow with embedded content: the head verb of the
/// embedded clause. Linker-side reconstruction needed.</param>
/// <param name="ObjectIndefinite">True when the object NP carries the -all
/// universal marker (`dogall` — "all dogs"). Drives substrate-side instance
/// entity resolution: 'dogall' matches the class-instance entity 'dog-all'
/// rather than the static class entity 'dog'.</param>
/// <param name="ObjectDefinite">True when the object NP carries the
/// definite marker `my ` (`my red white dog` — "my dog"). Drives the
/// renderer's article selection at surface time without a separate field.</param>
/// <param name="Modifiers">Post-head modifier tokens accumulated under the head
/// (predicate adjectives, PP modifiers, relative-clause content). The renderer
/// emits these alongside the head/verb/object to reconstruct content.</param>
/// <param name="SubordIntroducer">Subordinating conjunction or wh-pronoun that
/// opened the enclosing subordinate clause — `because` for purpose-clause, `that`
/// or `whether` for may-know, etc. NULL for unsubordinated triples.
/// The parser surfaces the SubordinatingConjunction POS + SconjPropagate
/// wh-pronoun (when/where/who/which/what/how) as substrate signal; downstream
/// renderers consume it when the original input form has to be reproduced
/// (wh > 'what did dog chase?').</param>
/// <param name="Coordination">Coordinating conjunction (CCONJ) introducer when
/// this triple's clause is one conjunct of a coordinate structure — `and` /
/// `but` / `or` / `nor`. NULL for non-coordinated triples.</param>
/// <param name="SubjectUniversal">When true, the subject noun phrase carries
/// the universal quantifier (e.g. `dogall`, `catsxall`, related quantifier-bound
/// forms). Drives downstream emission of <c>class → all-instances</c> alongside
/// the static class triple — substrate-internal quantifier access for reasoning,
/// NOT surface text (<c>dog-all</c> never round-trips as <c>"dog-all"</c> in
/// renderer output).
/// Default false; existing producers are unaffected.</param>
public sealed record DepTriple(
    string Subject,
    TripleRelation Relation,
    string Verb,
    string? Object,
    string? EventCue = null,
    bool ObjectIndefinite = false,
    bool ObjectDefinite = false,
    IReadOnlyList<string>? Modifiers = null,
    FactTense Tense = FactTense.Unknown,
    string? SubordIntroducer = null,
    string? Coordination = null,
    bool SubjectUniversal = false,
    ClauseVoice CueVoice = ClauseVoice.Unknown,
    bool SubjectModified = false,
    // The `hedged` substrate flag. TRUE when an epistemic possibility
    // adverb (seed modality 6) modifies this clause's event head (probably/maybe).
    // Orthogonal to relation class: the hedge COLORS a concrete relation (dogs probably
    // chase cats stays Chases/EventActs) into the may-know class at the edge rather than
    // mislabelling it. Default false; existing producers unaffected.
    bool Hedged = false)
{
    /// <summary>Engine-canonical triple render: <c>Subject|Relation|Object</c>.
    /// Pipe-delimited; <c>∅</c> stand-in when Object is null. <c>Relation</c>
    /// is the enum value (e.g. <c>IsA</c>) — the grammar emits enum-style
    /// for debug legibility.</summary>
    public string Render() => $"{Subject}|{Relation}|{Object ?? "∅"}";
}
