namespace Brabevex.Engine.Grammar.DependencyParser;

/// <summary>
/// Per-clause context from upstream chunking. The semantic mapper joins
/// the flat dependency parse with these spans to bind each draft to a
/// specific clause (so multi-clause parses don't conflate predicates)
/// and the chunk's UsageNotation / source-context to provenance.
/// </summary>
public interface ISemanticMapper
{
    /// <summary>
    /// Produces triples tied to the clause spans in ctx, so predicates from different clauses of
    /// one parse stay separate.
    /// </summary>
    IReadOnlyList<DepTriple> Map(DependencyParse parse, SemanticContext ctx);
}

/// <summary>
/// Whether the argument role is part of the predicate's select
/// frame. <see cref="Nominal"/> means a copula complement;
/// <see cref="Object"/> means a core (structurally required) argument;
/// <see cref="Oblique"/> means a PP-mediated argument, taking the
/// <c>IngestPolicy.DepToLexLemma</c> projection.
/// </summary>
public enum ArgRole
{
    /// <summary>
    /// Object is the first member and equals zero, so an unset role reads as a core argument; Xcomp
    /// and Ccomp have no note in the summary above.
    /// </summary>
    Object,
    Nominal,
    Oblique,
    Xcomp,
    Ccomp,
}

/// <summary>
/// Whether the triple's verb (or copula) is active, passive-with-by,
/// or passive-without-by. <see cref="Passive"/> means the syntactic
/// subject is the semantic undergoer; the no-by case additionally
/// <i>suppresses</i> the agent slot.
/// </summary>
public enum Voice { Active, Passive }

/// <summary>
/// Copular predicate ("Austin is a journalist") vs verbal
/// ("Dave arrived"). The downstream composition path needs this for
/// correct backward syntactic manipulation during assertion.
/// </summary>
public enum PredicateKind { Copula, Verb }

/// <summary>
/// Asserted is the default; Hedged marks a claim that is kept but stated with less than full
/// commitment.
/// </summary>
public enum Polarity { Asserted, Negated, Hedged }
