/*
 * Holds one chunk cut from a sentence: its kind, its half-open token range, the absolute index of
 * its head token, the joined surface text and its tokens. It can render itself as a bracketed tag
 * string, followed by any relative clauses.
 */
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Grammar;

/// <summary>One chunk / constituent in a parsed sentence.</summary>
public sealed record Chunk
{
    public required ChunkKind Kind { get; init; }
    public required int Start { get; init; }
    public required int End { get; init; }
    public required int HeadIndex { get; init; }
    public required string Surface { get; init; }
    public required IReadOnlyList<TokenId> Tokens { get; init; }
    public IReadOnlyList<RelativeClause> Relatives { get; init; } = System.Array.Empty<RelativeClause>();

    /// <summary>
    /// Example: an NP whose tokens resolve to "the" and "dog" renders as "NP[the dog]"; each
    /// relative clause is then appended after a space through its own Render.
    /// </summary>
    public string Render(System.Func<TokenId, string> resolve)
    {
        ArgumentNullException.ThrowIfNull(resolve);
        var sb = new System.Text.StringBuilder();
        sb.Append(Kind.Tag()).Append('[');
        for (int i = 0; i < Tokens.Count; i++)
        {
            if (i > 0) sb.Append(' ');
            sb.Append(resolve(Tokens[i]));
        }
        sb.Append(']');
        if (Relatives.Count > 0)
        {
            foreach (var rc in Relatives)
                sb.Append(' ').Append(rc.Render(resolve));
        }
        return sb.ToString();
    }
}
