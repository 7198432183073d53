using System.Collections.Generic;

namespace Brabevex.Engine.Substrate
{
    /// <summary>
    /// An entity is the set of word-tokens that refer to one actual thing. "Big Dog",
    /// "Big Doc", "Dog" all refer to the same entity.
    /// </summary>
    public sealed class Entity
    {
        /// <summary>
        /// Ids are assigned by EntityStore as position + 1, so 0 is never a registered entity.
        /// </summary>
        public required EntityId Id { get; init; }

        /// <summary>
        /// The canonical name for this entity — preferred when generating.
        /// </summary>
        public required Brabevex.Engine.Tokens.TokenId Canonical { get; set; }

        /// <summary>
        /// All other words/phrases that refer to this entity.
        /// </summary>
        public List<Brabevex.Engine.Tokens.TokenId> Aliases { get; } = new();
    }
}
