/*
 * Three complement kinds, each a sealed case that wraps one chunk.
 */
namespace Brabevex.Engine.Grammar;

public abstract record Complement {
    public sealed record Adjective(Chunk Chunk) : Complement;
    public sealed record Nominative(Chunk Chunk) : Complement;
    public sealed record Prepositional(Chunk Chunk) : Complement;
}
