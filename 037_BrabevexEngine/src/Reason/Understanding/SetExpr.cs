namespace Brabevex.Engine.Reason.Understanding;

/// <summary>A machine set term — the nouns of Brabevex's set-expression algebra
/// (docs/arc-actives/grammar.md §12.1): each denotes a set <b>over the resident source</b>, so
/// every shape has a total execution over a grounded φ. A query plan applies one of these to a table; the shapes never change
/// (grammar.md §0), their execution lands with the plan layer.</summary>
public abstract record SetExpr
{
    /// <summary>A stable one-liner for diagnostics (<c>--cells</c> literacy).</summary>
    public abstract string Describe();
}

/// <summary>The set of entities whose TYPE is the named noun phrase ("songs", "people born in ⟨country⟩").</summary>
public sealed record OfTypeSet(string Type) : SetExpr
{
    /// <summary>
    /// Describe output is meant to stay stable for diagnostics; changing its format changes every
    /// dump that nests this set.
    /// </summary>
    public override string Describe() => $"type={Type}";
}

/// <summary>The source restricted to members standing in <c>relation</c> with <c>argument</c> — the argument phrase may itself be a set
/// (Source's members are linked TO ANY of Argument's members), so "people born in SOME European country" compiles as
/// a set-valued argument (grammar.md §12.1; "filtered by membership, not equality" — the argument is a set, not a value).</summary>
public sealed record FilterSet(SetExpr Source, string Relation, string Argument) : SetExpr
{
    /// <summary>
    /// Nests the source's description, so a filter chain prints innermost type last inside nested
    /// parentheses.
    /// </summary>
    public override string Describe() => $"filter({Source.Describe()}, {Relation}={Argument})";
}
