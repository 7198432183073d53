using Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// Canonicalizes grammar-triple keys onto entities: a subject or object reference with no
/// entity yet is linked to the entity its surface resolves to, when the vocab knows that
/// surface and the entity store resolves its token.
/// </summary>
public static class KeyCanonicalizer
{
    /// <summary>
    /// Rewrites every grammar record's subject and object through <see cref="ToEntity"/>
    /// and returns what the store's rewrite reports.
    /// </summary>
    public static int UnifyToEntities(
        Brabevex.Engine.Substrate.GrammarTriples.Store grammar,
        Vocab.Vocab vocab, EntityStore entities)
    {
        ArgumentNullException.ThrowIfNull(grammar);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(entities);
        // Only Subj and Obj are rewritten; every other field of the record is copied unchanged.
        return grammar.RewriteRecords(r => r with
        {
            Subj = ToEntity(r.Subj, vocab, entities),
            Obj = r.Obj is null ? null : ToEntity(r.Obj, vocab, entities),
        });
    }

    /// <summary>A reference that already carries an entity is left alone; otherwise its
    /// lowercased, trimmed surface is looked up in the vocab and resolved to an entity.</summary>
    private static EntityRef ToEntity(EntityRef e, Vocab.Vocab vocab, EntityStore entities)
    {
        // A reference that already has an entity is left as is, so the rewrite never moves an
        // existing link.
        if (e.EntityId is not null) return e;
        var key = e.Surface.Trim().ToLowerInvariant();
        // An empty key after trimming is skipped; the vocab id is looked up as a token with second
        // part 0.
        if (key.Length > 0
            && vocab.TryGetId(key, out var id)
            && entities.Resolve(Brabevex.Engine.Tokens.TokenId.From(id, 0)) is { } entityId)
            return e with { EntityId = entityId };
        return e;
    }
}
