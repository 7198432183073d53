/*
 * The parts of one predicate: a required verb chunk plus objects, modifiers and an optional
 * complement, with every list starting empty.
 */
using System.Collections.Generic;

namespace Brabevex.Engine.Grammar;

public sealed record PredicateSlot {
    /// <summary>
    /// Because this is required, every object initializer must set Verb or the code won't compile.
    /// </summary>
    public required Chunk Verb { get; init; }
    public List<Chunk> Objects { get; init; } = [];
    public List<Chunk> Modifiers { get; init; } = [];
    public Complement? Complement { get; init; }
    public List<Chunk> ComplementConjuncts { get; init; } = [];
    public List<Chunk> ComplementConjunctCoordinators { get; init; } = [];
}
