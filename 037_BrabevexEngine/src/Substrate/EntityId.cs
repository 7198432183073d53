/*
 * Wraps a uint entity number in which 0 means none; EntityStore assigns ids as list index plus
 * one.
 */
using System;

namespace Brabevex.Engine.Substrate
{
    public readonly record struct EntityId(uint Value) : IComparable<EntityId>
    {
        public static EntityId None => default;

        public bool IsNone => Value == 0;

        public int CompareTo(EntityId other) => Value.CompareTo(other.Value);

        public override string ToString() => $"E#{Value}";
    }
}
