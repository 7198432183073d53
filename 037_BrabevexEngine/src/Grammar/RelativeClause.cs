using System;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Grammar;

/// <summary>
/// A closed relative clause within a clause tree. The introducer is typically a reserved
/// form token but may also be a specification (applicative participant relativization).
/// The body is a sub-tree.
/// </summary>
/// <param name="Introducer">
/// A <see cref="Chunk"/>, normally holding a reserved relativizer form token, but allowed
/// to hold any chunk for the applicative variant.
/// </param>
/// <param name="Body">Clause tree rendered as a normal sub-clause.</param>
public sealed record RelativeClause(Chunk Introducer, ClauseTree Body)
{
    /// <summary>
    /// Renders as REL[introducer body], with one space between the two parts; both use the same
    /// resolve function, so token text stays consistent across the nested sub-tree.
    /// </summary>
    public string Render(Func<TokenId, string> resolve)
    {
        // Checked up front so a null resolver fails here rather than inside a chunk or sub-tree
        // render.
        ArgumentNullException.ThrowIfNull(resolve);
        return $"REL[{Introducer.Render(resolve)} {Body.Render(resolve)}]";
    }
}
