using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Grammar;

/// <summary>
/// Parse-time sense resolution. At a lexical node with multiple
/// candidate senses, decides which sense id fits the surrounding
/// content-word context by sum-pool cosine against each sense's
/// <see cref="Sense.CentroidKeyed"/>. No grammar templates, no
/// downstream revision — the substrate already contains the
/// information; this just resolves it BEFORE encoding so the
/// encoder takes the right centroid rather than the WSD-pool
/// superposition.
/// </summary>
/// <remarks>
/// <para>
/// Skipped when the word has fewer than two senses (nothing to
/// disambiguate) or when there is no usable context — no other
/// content token in the sentence. Function tokens (per
/// <see cref="OpClassExtensions.IsFunction"/>) never count as
/// context because they have no primary sense.
/// </para>
/// <para>
/// Picker equation. cosine(CtxV, ScnC) where
/// <c>CtxV = Σ c_t · v_t</c> over content tokens (count is document
/// frequency-style, no IDF — sense centroids end on the unit sphere
/// already) and <c>ScnC</c> is the sense's keyed centroid. Both
/// sparse: <c>CtxV</c> has at most <c>|wctx|</c> non-zero entries;
/// <c>ScnC</c> has K=32.
/// </para>
/// <para>
/// Determinism. Pure function of input — no Random, no clock.
/// </para>
/// <para>
/// Single-centroid backoff (Sense.CentroidKeyed empty):
/// the picker skips such senses and, when none scores, declines with
/// the input tok unchanged.
/// </para>
/// </remarks>
public static class SenseDisambiguator
{
    /// <summary>
    /// Resolve which sense of <paramref name="tok"/> fits the
    /// surrounding context. Returns a new <see cref="TokenId"/> with
    /// the same surface but a possibly-different
    /// sense id. Returns <paramref name="tok"/> unchanged when no
    /// disambiguation is warranted or possible.
    /// </summary>
    public static TokenId Disambiguate(
        TokenId tok,
        IReadOnlyList<TokenId> contextTokens,
        Vocab.Vocab vocab)
    {
        ArgumentNullException.ThrowIfNull(contextTokens);
        ArgumentNullException.ThrowIfNull(vocab);

        uint sid = tok.SurfaceId;
        IReadOnlyList<Sense> candidates = vocab.Senses(sid);
        // Zero or one sense leaves nothing to pick, so the token comes back untouched, including
        // surfaces the vocab does not know.
        if (candidates.Count <= 1)
        {
            return tok;
        }

        // Sum-pool per-token cosine context vectors over content
        // tokens (everything except function tokens and self).
        // Iteration-order independent: this is element-wise
        // accumulation, no recurrent state.
        Dictionary<uint, float> ctx = new();
        foreach (TokenId c in contextTokens)
        {
            uint cSid = c.SurfaceId;
            // Other occurrences of the same word are skipped too, so repeating the ambiguous word
            // adds no context.
            if (cSid == sid)
            {
                continue;
            }
            if (!IsContentToken(cSid, vocab))
            {
                continue;
            }
            // Each context token contributes weight 1.0 per
            // occurrence. No IDF: sense centroids end at unit norm so
            // cosine is bounded by the candidate-side normalisation.
            float existing;
            ctx.TryGetValue(cSid, out existing);
            // Counts build up per surface; a context word seen twice gets weight 2, and that
            // raises its share in the cosine.
            ctx[cSid] = existing + 1f;
        }
        if (ctx.Count == 0)
        {
            return tok;
        }

        // Score every candidate sense against its keyed centroid.
        byte bestId = 0;
        float bestScore = 0f;
        bool any = false;
        foreach (Sense sense in candidates)
        {
            // Per-kind centroids may carry an empty Keyed array when
            // no contexts of that kind were observed — skip rather
            // than zero-divide.
            if (sense.CentroidKeyed.Count == 0)
            {
                continue;
            }
            float score = SparseCosine(ctx, sense.CentroidKeyed);
            // The first scorable sense is always taken, even at score 0, so that the threshold
            // check below can reject it; later senses must beat it strictly, so ties go to the
            // earlier sense.
            if (!any || score > bestScore)
            {
                bestId = sense.Id;
                bestScore = score;
                any = true;
            }
        }
        // A best score of zero means no centroid key overlaps the context; returning tok keeps its
        // original sense rather than forcing a sense with no evidence.
        if (!any || bestScore <= 0f)
        {
            return tok;
        }

        return TokenId.From(sid, bestId);
    }

    /// <summary>
    /// Content-token test. Function tokens carry no primary sense,
    /// and surfaces without a letter start are
    /// operator/punctuation glyphs that cannot meaningfully
    /// disambiguate.
    /// </summary>
    public static bool IsContentToken(uint sid, Vocab.Vocab vocab)
    {
        if (vocab.Class(sid).IsFunction())
        {
            return false;
        }
        string surface = vocab.Surface(sid);
        if (string.IsNullOrEmpty(surface))
        {
            return false;
        }
        return char.IsLetter(surface[0]);
    }

    /// <summary>
    /// Sparse cosine between a context dictionary and a sparse
    /// token-id-keyed centroid. The dot product iterates the centroid
    /// and looks up in the context dictionary. Both inputs map
    /// surface id → scalar weight.
    /// </summary>
    private static float SparseCosine(
        Dictionary<uint, float> ctx,
        IReadOnlyList<KeyedWeight> centroid)
    {
        float dot = 0f;
        // Centroid is smaller (K=32) in the typical case; iterate it
        // and look up in the larger ctx dict.
        foreach (KeyedWeight kv in centroid)
        {
            if (ctx.TryGetValue(kv.SurfaceId, out float w))
            {
                dot += w * kv.Weight;
            }
        }
        // With no overlap the result is zero whatever the norms, so the two norm loops are
        // skipped.
        if (dot == 0f)
        {
            return 0f;
        }

        float ctxNorm = 0f;
        foreach (float v in ctx.Values)
        {
            ctxNorm += v * v;
        }
        ctxNorm = MathF.Sqrt(ctxNorm);

        float cenNorm = 0f;
        foreach (KeyedWeight kv in centroid)
        {
            cenNorm += kv.Weight * kv.Weight;
        }
        cenNorm = MathF.Sqrt(cenNorm);

        // Guards division when all centroid weights are zero, or a context weight underflows.
        if (ctxNorm == 0f || cenNorm == 0f)
        {
            return 0f;
        }
        return dot / (ctxNorm * cenNorm);
    }
}
