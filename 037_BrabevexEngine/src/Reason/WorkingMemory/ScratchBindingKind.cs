using Brabevex.Engine.Substrate.Bridge;

namespace Brabevex.Engine.Reason.WorkingMemory;

/// <summary>What kind of meaning a transaction binding carries.</summary>
public enum ScratchBindingKind : byte
{
    /// <summary>
    /// Byte-backed with fixed values, so stored bindings keep their kind only if numbers never
    /// change.
    /// </summary>
    Entity = 0,
    Relation = 1,
    Fact = 2,
    Quantity = 3,
    Premise = 4,
    Constraint = 5,
}
