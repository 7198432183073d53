using System.Collections.Generic;

namespace Brabevex.Engine.Grammar;

/// <summary>
/// A PredicateRole models a bucket predicate, i.e. the cases where you have multiple predicates.
/// Think: The TV was on and the light was off. There are 2 PredicateSlots here ("TV was on" and "light was off") and there's an implicit AND between them, which is why we need this role beyond the individual slot.
/// </summary>
public abstract record PredicateRole {
    public sealed record Simple(PredicateSlot Slot) : PredicateRole;

    /// <summary>
    /// Parts and Conjs compare by reference under record equality, not element by element.
    /// </summary>
    public sealed record Compound(IReadOnlyList<PredicateSlot> Parts, IReadOnlyList<Chunk> Conjs) : PredicateRole;

    public sealed record Missing : PredicateRole {
        /// <summary>
        /// Field-less, so any two Missing values are equal; the shared Instance saves allocations.
        /// </summary>
        public static Missing Instance { get; } = new();
    }
}
