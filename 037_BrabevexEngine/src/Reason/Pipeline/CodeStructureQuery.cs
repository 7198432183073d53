namespace Brabevex.Engine.Reason.Pipeline;


/// <summary>
/// A code-STRUCTURE question — callers, implementers, or definition — carrying the
/// queried symbol. Question SHAPE, not vocabulary; the symbol is an operand a witness
/// resolves against the CodeGraph. digest-fact-lesson: question → graph → cited reply.
/// </summary>
public abstract record CodeStructureQuery
{
    /// <summary>
    /// The private constructor closes the hierarchy: only the nested records can derive, so
    /// switches over Calls, Implements and Defines cover every case apart from the null arm.
    /// </summary>
    private CodeStructureQuery()
    {
    }

    /// <summary>Who calls <paramref name="Symbol"/> (reverse CALLED_BY). Operand: the target symbol.</summary>
    /// <param name="Symbol">The symbol queried for callers.</param>
    public sealed record Calls(string Symbol) : CodeStructureQuery;

    /// <summary>What types implement/extend <paramref name="Symbol"/> (reverse IMPLEMENTS). Operand: the interface or base symbol.</summary>
    /// <param name="Symbol">The interface or base symbol; matches dotted <c>…​.Symbol</c> keys too.</param>
    public sealed record Implements(string Symbol) : CodeStructureQuery;

    /// <summary>Where <paramref name="Symbol"/> is defined (forward DEFINED_AT). Operand: the symbol.</summary>
    /// <param name="Symbol">The symbol looked for its definition site.</param>
    public sealed record Defines(string Symbol) : CodeStructureQuery;
}
