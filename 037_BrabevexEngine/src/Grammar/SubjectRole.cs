using System;
using System.Collections.Generic;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Grammar;

/// <summary>
/// Subject role of a clause. <see cref="Missing"/> is the type-level
/// Defect signal per ADR-18.
/// </summary>
public abstract record SubjectRole
{
    public sealed record Simple(Chunk Np)                            : SubjectRole;
    public sealed record Compound(IReadOnlyList<Chunk> Parts,
                                  IReadOnlyList<Chunk> Conjs)        : SubjectRole;
    /// <summary>
    /// Missing carries no data, so the shared Instance can stand for every missing subject; record
    /// equality still matches other instances.
    /// </summary>
    public sealed record Missing                                     : SubjectRole
    {
        public static readonly Missing Instance = new();
    }
}

/// <summary>
/// Predicate role of a clause. <see cref="Missing"/> is the type-level
/// Defect signal per ADR-18.
/// </summary>
public abstract record PredicateRole
{
    public sealed record Simple(PredicateSlot Slot)                   : PredicateRole;
    public sealed record Compound(IReadOnlyList<PredicateSlot> Parts,
                                  IReadOnlyList<Chunk> Conjs)         : PredicateRole;
    /// <summary>
    /// Same shape as SubjectRole.Missing; the shared Instance is what the parameterless Simple
    /// clause uses for an absent predicate.
    /// </summary>
    public sealed record Missing                                      : PredicateRole
    {
        public static readonly Missing Instance = new();
    }
}
