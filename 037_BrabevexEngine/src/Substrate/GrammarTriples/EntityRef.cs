namespace Brabevex.Engine.Substrate.GrammarTriples;

using Brabevex.Engine.Language;

/// <summary>Reference to a participant inside a <see cref="GrammarTriple"/> (doc/15.GRAMMAR-TRIPLE.md §2.1). Per §6 the mention is <i>resolved once at the action boundary</i> — reads + the question-answer path use it as-is, never re-resolve. Additive.</summary>
public sealed record EntityRef(EntityId? EntityId, string Surface, byte SenseId = 0)
{
    public static EntityRef From(TripleEntity e) => new(e.EntityId, e.Surface, e.SenseId);

    /// <summary>Stable identity key: the linked noun entity, else the folded surface. Mirrors the submit key
    /// (ActionRunner.EntityKey) so a turn's write and its read resolve a mention to the same participant. An
    /// interpretation sense (doc/17 §6) rides on top as a <c>#k</c> suffix — <c>e117#1</c>, <c>bank#1</c> — so
    /// senses are DISTINCT participants; sense 0 keeps the bare key, so a single-sense surface is
    /// unchanged.</summary>
    public string Key()
    {
        // A linked entity wins over the surface, so two different surfaces linked to entity 117
        // share the key "e117".
        string id = EntityId is { } e ? $"e{e.Value}" : Surface.ToLowerInvariant();
        // Sense 2 of entity 117 becomes "e117#2", while sense 0 stays "e117" so keys written
        // before senses existed still match.
        return SenseId is 0 ? id : $"{id}#{SenseId}";
    }
}
