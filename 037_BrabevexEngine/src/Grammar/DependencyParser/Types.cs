namespace Brabevex.Engine.Grammar.DependencyParser;

/// <summary>
/// A predicate and one of its arguments (spec Section 5.8b). Case and coordination ride here,
/// not on the dependency edge: they are how a dictionary merge can be gated by grammatical
/// class, and how an LLM caller that receives this parse reads <i>touch</i> and <i>touched</i>
/// differently. Knowing mostly only matters once somebody else has to use the parse.
/// </summary>
/// <param name="Head">The noun's head token.</param>
/// <param name="Role">The argument's grammatical role relative to the predicate.</param>
/// <param name="Case">Nominative, accusative, genitive, or dative.</param>
/// <param name="Coordination">For a conjunct, how it joins: "and", "or", "but", or a comma.</param>
public sealed record PredicateArg(int Head, ArgRole Role, string? Case, string? Coordination = null);

/// <summary>
/// A predicate stripped of incidental structure (spec Section 5.8b). The verb's head, its kind
/// and voice, and, where there is one, the particle without which the predicate is a different
/// predicate. For a copula, Verb and Particle both stay null: there is no verb concept minted.
/// </summary>
/// <param name="Head">The verb's head token.</param>
/// <param name="Kind">Ordinary verb, copula, or modal.</param>
/// <param name="Voice">Active or passive.</param>
/// <param name="Particle">The particle, or null for a true intransitive like "ran" or "enter".</param>
public sealed record Predicate(int Head, PredicateKind Kind, Voice Voice, string? Verb, string? Particle);

/// <summary>
/// One predication, as the parser sees it (spec Section 5.8b).
/// <para/>
/// This is the parser's whole output vocabulary. The hand-rolled recognizer emitted a closed
/// ParseShape and refused everything else, and that is the whole defect: a closed shape
/// vocabulary is the implicit phylum ontology, and the ontology is the biological-phenomena
/// chokepoint. Here there is no exhaustive surface grammar to enumerate, and the vocabulary is
/// as small as it can usefully be: a predication is a set of heads and roles. The ontology
/// composes over it downstream.
/// </summary>
/// <param name="Subjects">
/// The heads of the subject noun or coordinated noun phrase, in sentence order: one for
/// "A girl smiled", two for "The Keeper and I disagree". Empty for an imperative, which has an
/// understood second person rather than a surface subject.
/// </param>
/// <param name="Predicate">The verb, its kind, and its voice.</param>
/// <param name="Arguments">Object, oblique, complement, adverbial, and purpose arguments, in sentence order.</param>
/// <param name="Polarity">False under any negation: "not", "never", "no", or "nobody".</param>
/// <param name="Antecedent">
/// The head a relative or embedded clause is about, or null for a clause that is the whole
/// sentence. Carried <i>across</i> edges: a relative clause is not a reduction, because "The
/// Engine understands that the Index indexes the codebase" and "The Engine understands that the
/// Index indexes the codebase that biology fears most" share a subject and predicate and differ
/// only in this recursive child, whose antecedent is the contextual heading.
/// </param>
public sealed record Proposition(
    IReadOnlyList<int> Subjects,
    Predicate Predicate,
    IReadOnlyList<PredicateArg> Arguments,
    Polarity Polarity,
    string? Antecedent);
