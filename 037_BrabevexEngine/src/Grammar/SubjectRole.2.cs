/*
 * Subject shapes: one noun-phrase chunk, several part chunks with their conjunction chunks, or a
 * Missing case reused through one static instance.
 */
using System.Collections.Generic;

namespace Brabevex.Engine.Grammar;

public abstract record SubjectRole {
    public sealed record Simple(Chunk Np) : SubjectRole;
    public sealed record Compound(IReadOnlyList<Chunk> Parts, IReadOnlyList<Chunk> Conjs) : SubjectRole;
    public sealed record Missing : SubjectRole {
        public static Missing Instance { get; } = new();
    }
}
