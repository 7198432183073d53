using System.Text;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Grammar;

/// <summary>
/// A subordinate clause, headed by its introducer.
/// </summary>
/// <param name="Introducer">the subordinator chunk itself ("that", "who", "whose...").</param>
public sealed record SubordClause(Chunk Introducer, ClauseTree Body, SubordPosition Position)
{
    public string Render(Func<TokenId, string> resolve)
    {
        ArgumentNullException.ThrowIfNull(resolve);
        // Any position other than Lead renders as "trail".
        var posMark = Position == SubordPosition.Leading ? "lead" : "trail";
        return $"SUB.{posMark}[{Introducer.Render(resolve)} {Body.Render(resolve)}]";
    }
}

/// <summary>
/// The recursive query-tree model: a clause with any number of subordinate
/// clauses under it and sibling clauses beside it, depth arbitrary.
/// </summary>
public abstract record ClauseTree
{
    /// <summary>
    /// Cases are exhaustive over Simple and Compound; a new subtype would need a case in RenderInto
    /// or it renders nothing.
    /// </summary>
    public bool IsSimple => this is Simple;

    /// <summary>This node's own flat chunk list for a Simple, empty for a
    /// Compound. A Compound's per-clause chunk lists are reached via
    /// Clauses, not via this property.</summary>
    public IReadOnlyList<Chunk> DirectChunks => this is Simple s ? s.Chunks : [];

    public string Render(Func<TokenId, string> resolve)
    {
        ArgumentNullException.ThrowIfNull(resolve);
        var sb = new StringBuilder();
        RenderInto(sb, resolve);
        return sb.ToString();
    }

    /// <summary>
    /// Nested compounds write into the shared builder instead of allocating a string per level.
    /// </summary>
    internal void RenderInto(StringBuilder sb, Func<TokenId, string> resolve)
    {
        switch (this)
        {
            case Simple s:
                sb.Append("S[");
                for (var i = 0; i < s.Chunks.Count; i++)
                {
                    if (i > 0) sb.Append(' ');
                    sb.Append(s.Chunks[i].Render(resolve));
                }
                sb.Append(']');
                // Subordinates render after the closing bracket, in order, outside the clause's
                // own chunks.
                foreach (var sub in s.Subordinates)
                {
                    sb.Append(' ').Append(sub.Render(resolve));
                }
                break;
            case Compound c:
                sb.Append("COMPOUND[");
                for (var i = 0; i < c.Clauses.Count; i++)
                {
                    if (i > 0) sb.Append(' ');
                    c.Clauses[i].RenderInto(sb, resolve);
                    // Connectors may number fewer than clauses; any connector past the last clause
                    // index is never rendered, so a trailing one is dropped.
                    if (i < c.Connectors.Count)
                    {
                        sb.Append(' ').Append(c.Connectors[i].Render(resolve));
                    }
                }
                sb.Append(']');
                break;
        }
    }

    /// <summary>A flat clause with its own subordinate clauses.</summary>
    public sealed record Simple(IReadOnlyList<Chunk> Chunks, IReadOnlyList<SubordClause> Subordinates) : ClauseTree
    {
        /// <summary>
        /// Both lists are empty collection expressions, so a default Simple renders as "S[]".
        /// </summary>
        public Simple() : this([], []) { }
    }

    /// <summary>A compound (or complex) query: multiple clauses joined by
    /// connectors. Clauses[0] is whatever preceded the first connector, and
    /// Connectors[i] is rendered after Clauses[i].</summary>
    public sealed record Compound(IReadOnlyList<ClauseTree> Clauses, IReadOnlyList<Chunk> Connectors) : ClauseTree;
}
