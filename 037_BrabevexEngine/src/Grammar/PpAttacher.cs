using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Grammar;

/// <summary>
/// Orphan-PP re-attachment driven by word-based N-gram consult. A
/// prepositional phrase chunked at PP-level (Stage 6.1
/// boundary chunker) lands in <see cref="PredicateSlot.Modifiers"/> by
/// default. The substrate consult decides whether the PP belongs to
/// the verb ("walked to the store"), to a preceding object ("city of
/// rain"), or to an earlier modifier (chain anchoring).
/// </summary>
/// <remarks>
/// <para>
/// Distinct from <see cref="TriadicEncoder.GpV"/>: that mechanism
/// queries the dense role-lattice columns at codebook-time (where
/// N-gram counters are backed by Matrix columns of learned vectors).
/// The PP-attacher operates at the parser layer instead, where we
/// compute counts directly from a <see cref="INgramOracle"/> — no
/// Matrix involved. The two paths answer different questions: GP-V
/// decides encoder bindings; PP-attacher decides tree structure
/// before encoding.
/// </para>
/// <para>
/// The oracle is the v3-gated <c>WordNgramSketch</c> normally, but any
/// <see cref="INgramOracle"/> works — including the older
/// <c>NgramTable</c> for v2 word-stream corpora.
/// </para>
/// <para>
/// Algorithm. For each <see cref="ParsedClause.Simple"/> clause the
/// walker visits its predicate slots AND its
/// <see cref="ParsedClause.Subordinates"/> bodies; for each
/// <see cref="ParsedClause.Compound"/> it visits every part. For every
/// slot the attacher walks the slot's <see cref="PredicateSlot.Modifiers"/>
/// list left-to-right, scoring each PP against every anchor seen so far:
/// <list type="bullet">
/// <item>the verb's head (e.g. <c>run</c>)</item>
/// <item>the head token of each bound object</item>
/// <item>the last token of each earlier PP</item>
/// </list>
/// For each anchor the attacher computes the trigram count at the
/// <c>(anchor, prep, last PP token)</c> triple. Max-count wins; ties go
/// to the earlier anchor (the verb first). When no anchor has any count,
/// an "of" PP that directly follows another "of" PP chains onto it;
/// otherwise the PP stays put (head modifier, no fold).
/// </para>
/// <para>
/// Re-attach mechanics. The PP chunk's tokens are folded into the
/// anchor that won:
/// <list type="bullet">
/// <item><b>Verb wins</b>: the PP stays in
///   <see cref="PredicateSlot.Modifiers"/>.</item>
/// <item><b>Object wins</b>: tokens merge into that
///   <see cref="PredicateSlot.Objects"/> entry — the traditional
///   noun-attached case.</item>
/// <item><b>Prior-PP wins</b>: tokens merge into the named earlier
///   PP — chain-anchored attachment.</item>
/// </list>
/// Folded PPs are then removed from <see cref="PredicateSlot.Modifiers"/>.
/// </para>
/// <para>
/// Language-agnostic. We only need
/// <see cref="INgramOracle"/> consults and
/// <see cref="ChunkKind.PP"/>. English stopword <c>"of"</c> resolves
/// through the vocab id-by-surface lookup; when the vocab has no such
/// surface the "of" chaining simply never fires.
/// </para>
/// </remarks>
public static class PpAttacher
{
    /// <summary>
    /// Walk every <see cref="ParsedClause.Simple"/> in the tree
    /// (including Compound parts and Subordinate bodies) and re-attach
    /// each <see cref="ChunkKind.PP"/> in
    /// <see cref="PredicateSlot.Modifiers"/> to the anchor
    /// whose word-based N-gram count at its triple is the maximum. No
    /// Matrix access.
    /// </summary>
    /// <remarks>
    /// Called by the dispatcher pipeline BEFORE
    /// <see cref="TriadicEncoder.Encode"/> so the encoder binds the
    /// attached PPs rather than leaving them in head position. Skipped
    /// when the oracle is empty.
    /// </remarks>
    public static void ReattachPps(
        ParsedClause clause,
        Vocab.Vocab vocab,
        INgramOracle oracle)
    {
        ArgumentNullException.ThrowIfNull(clause);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(oracle);
        // An empty oracle returns zero for every trigram, so every PP would stay on the verb
        // anyway; returning early skips the whole walk.
        if (oracle.IsEmpty)
        {
            return;
        }
        Visit(clause, vocab, oracle);
    }

    /// <summary>
    /// Recursive walker. Visits Simple (and its slots) and recurses
    /// into Compound parts; for each Simple, walks each subordinate's
    /// body the same way.
    /// </summary>
    private static void Visit(
        ParsedClause clause,
        Vocab.Vocab vocab,
        INgramOracle oracle)
    {
        switch (clause)
        {
            case ParsedClause.Simple simple:
                switch (simple.Predicate)
                {
                    case PredicateRole.Simple s:
                        ReattachSlot(s.Slot, vocab, oracle);
                        break;
                    case PredicateRole.Compound c:
                        foreach (PredicateSlot slot in c.Parts)
                        {
                            ReattachSlot(slot, vocab, oracle);
                        }
                        break;
                }
                foreach (ParsedSubord sub in simple.Subordinates)
                {
                    Visit(sub.Body, vocab, oracle);
                }
                break;
            case ParsedClause.Compound compound:
                foreach (ParsedClause child in compound.Clauses)
                {
                    Visit(child, vocab, oracle);
                }
                break;
        }
    }

    /// <summary>
    /// Anchor identifier used by the chain walker. Either the verb
    /// (clause head) or a numbered tag for either an
    /// accumulated object chunk or a prior PP. Lets the loop carry
    /// anchor owners across PPs without ambiguity between object vs
    /// verb modifiers.
    /// </summary>
    private abstract record Anchor
    {
        public sealed record Verb : Anchor
        {
            public static Verb Instance { get; } = new();
        }

        public sealed record Object(int Index) : Anchor;

        public sealed record PriorPp(int Index) : Anchor;
    }

    /// <summary>
    /// Iterate the slot's <see cref="PredicateSlot.Modifiers"/> left to
    /// right, scoring each PP against the verb's head, every object
    /// head, and every earlier PP's last token. After each PP is
    /// scored, its last token joins the anchor set for the PPs that
    /// follow.
    /// </summary>
    /// <remarks>
    /// Anchor-carrying matters for chain forms: at i &gt; 0 a prior PP
    /// can win over the verb when its N-gram evidence is stronger.
    /// PPs whose winner is the verb stay in place.
    /// </remarks>
    private static void ReattachSlot(
        PredicateSlot slot,
        Vocab.Vocab vocab,
        INgramOracle oracle)
    {
        List<TokenId> anchors = new();
        // anchorKinds must stay index-aligned with anchors: slot 0 is always the verb, even when
        // the verb has no tokens.
        List<Anchor> anchorKinds = new() { Anchor.Verb.Instance };
        // Slot anchors: verb head + every accumulated object head.
        if (slot.Verb.Tokens.Count > 0)
        {
            // HeadIndex is absolute, so subtracting Start gives the position inside the chunk; Max
            // clamps a head before Start to the first token, Min a head past the end to the last.
            anchors.Add(slot.Verb.Tokens[Math.Min(slot.Verb.Tokens.Count - 1, Math.Max(0, slot.Verb.HeadIndex - slot.Verb.Start))]);
        }
        else
        {
            // Placeholder that keeps anchors aligned with anchorKinds when the verb chunk is
            // empty; it is still scored like any other anchor.
            anchors.Add(default);
        }
        for (int o = 0; o < slot.Objects.Count; o++)
        {
            anchors.Add(HeadTokenOf(slot.Objects[o]));
            anchorKinds.Add(new Anchor.Object(o));
        }

        // Surface id of "of", when the vocab carries it; used by the
        // "of"-chaining fallback below.
        uint? ofSurfaceId = vocab.TryGetId("of", out uint eSurf) ? eSurf : default(uint?);

        // Winning anchor per modifier, in Modifiers order.
        List<Anchor> ppAnchors = new(slot.Modifiers.Count);

        for (int m = 0; m < slot.Modifiers.Count; m++)
        {
            Chunk mod = slot.Modifiers[m];
            // The scored triple needs a preposition plus a final word, so one-token chunks and
            // non-PPs always keep the verb as owner.
            if (mod.Kind != ChunkKind.PP || mod.Tokens.Count < 2)
            {
                // Non-PP or single-token chunk — defer to head.
                ppAnchors.Add(Anchor.Verb.Instance);
                continue;
            }
            TokenId ppFirst = mod.Tokens[0];
            TokenId ppLast = mod.Tokens[^1];

            (Anchor Owner, ulong Count) best = (Anchor.Verb.Instance, 0UL);
            for (int j = 0; j < anchors.Count; j++)
            {
                ulong c = oracle.Trigram(anchors[j], ppFirst, ppLast);
                // Strictly greater, so on equal counts the earlier anchor keeps the win; with
                // anchors in verb, object, prior-PP order, the verb wins all ties.
                if (c > best.Count)
                {
                    best = (anchorKinds[j], c);
                }
            }

            // The fallback runs only when every anchor scored zero; any nonzero count, however
            // small, overrides "of" chaining.
            if (best.Count == 0 && ofSurfaceId is { } of)
            {
                // No trigram evidence for any anchor: an "of" PP that
                // directly follows another "of" PP chains onto it.
                if (m > 0
                    && slot.Modifiers[m - 1] is { Kind: ChunkKind.PP, Tokens.Count: >= 2 } priorPp)
                {
                    TokenId priorArg = priorPp.Tokens[0];
                    uint dArg = priorArg.SurfaceId;
                    // Example: "the roof of the house of the mayor"; the second "of" PP chains
                    // onto the first only if both begin with the "of" surface.
                    if (ppFirst.SurfaceId == of && dArg == of)
                    {
                        best = (new Anchor.PriorPp(m - 1), 0UL);
                    }
                }
            }

            ppAnchors.Add(best.Owner);

            // This PP's last token becomes an anchor candidate for the
            // PPs that follow.
            anchors.Add(ppLast);
            anchorKinds.Add(new Anchor.PriorPp(m));
        }

        // Fold each owning PP back into its winning anchor's snapshot,
        // then drop the PP from Modifiers. Apply in
        // reverse PP order so chained anchors merge bottom-up — the
        // last PP merges into the previous PP first, then chains all
        // the way back to the original object chunk.
        List<int> ownedIdx = new();
        // Walking backward means a later PP folds into an earlier PP before that earlier PP is
        // itself folded into an object, so the whole chain ends up on the object.
        for (int m = slot.Modifiers.Count - 1; m >= 0; m--)
        {
            Anchor o = ppAnchors[m];
            if (o is Anchor.Verb)
            {
                continue;
            }

            if (o is Anchor.Object { Index: int oIdx })
            {
                Chunk pp = slot.Modifiers[m];
                // Object indices come from the anchor list built above, so this bound only matters
                // if Objects changed size in between; the PP is removed either way.
                if (oIdx < slot.Objects.Count)
                {
                    slot.Objects[oIdx] = ExtendChunk(slot.Objects[oIdx], pp.Tokens);
                }
                ownedIdx.Add(m);
            }
            else if (o is Anchor.PriorPp { Index: int pIdx })
            {
                Chunk pp = slot.Modifiers[m];
                // A PriorPp index is always below m, and nothing has been removed from Modifiers
                // yet, so folds in this loop see the original indices.
                if (pIdx < slot.Modifiers.Count)
                {
                    slot.Modifiers[pIdx] = ExtendChunk(slot.Modifiers[pIdx], pp.Tokens);
                }
                ownedIdx.Add(m);
            }
        }

        // Drop owned PPs (descending index so prior shifts don't disturb
        // the indices we're still consulting).
        foreach (int oi in ownedIdx)
        {
            // ownedIdx was filled in descending order, so each RemoveAt leaves the indices still
            // to be removed unchanged.
            slot.Modifiers.RemoveAt(oi);
        }
    }

    /// <summary>
    /// Return the headword <see cref="TokenId"/> of a chunk: the
    /// <see cref="Chunk.HeadIndex"/>-th token if it falls inside
    /// <see cref="Chunk.Tokens"/>, the last token otherwise. Empty
    /// chunks return <c>default</c>.
    /// </summary>
    private static TokenId HeadTokenOf(Chunk chunk)
    {
        if (chunk.Tokens.Count == 0)
        {
            return default;
        }
        int rel = chunk.HeadIndex - chunk.Start;
        // A head index outside the chunk falls back to the last token, the same rule
        // ResolveVerbSurface uses for verbs.
        return rel >= 0 && rel < chunk.Tokens.Count
            ? chunk.Tokens[rel]
            : chunk.Tokens[^1];
    }

    /// <summary>
    /// Extend a chunk by concatenating extra tokens onto its Tokens
    /// list and bumping <see cref="Chunk.End"/> to keep the span
    /// contiguous. Used both for
    /// folding a PP into an object-anchored attachment and for
    /// folding a chained PP into a prior PP's anchor.
    /// </summary>
    private static Chunk ExtendChunk(Chunk target, IReadOnlyList<TokenId> extra)
    {
        TokenId[] merged = new TokenId[target.Tokens.Count + extra.Count];
        for (int i = 0; i < target.Tokens.Count; i++)
        {
            merged[i] = target.Tokens[i];
        }
        for (int i = 0; i < extra.Count; i++)
        {
            merged[target.Tokens.Count + i] = extra[i];
        }
        // End grows by the token count, on the assumption that the folded tokens follow the
        // target; Start and HeadIndex stay as they were.
        return target with { Tokens = merged, End = target.End + extra.Count };
    }
}
