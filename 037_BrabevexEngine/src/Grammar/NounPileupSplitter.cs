using System.Collections.Generic;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Grammar;

/// <summary>
/// Implements ADR-25 §"NP internal structure (C-NP6b)": splits NPs
/// whose adjacent N–N pair has weak corpus collocation into multiple
/// NPs, leaving the NP-attachment choice for the PP to the parser.
///
/// <para>Operates on the post-<see cref="PrepPhraseSplitter"/> chunk
/// list. An NP that contains one or more internal weak N–N joins is
/// split at each join; the result is that the island containing the
/// last internal noun keeps the chunk; islands of split-off modifiers
/// become standalone NP chunks. Downstream <c>AttachPrepToInnermostNp</c>
/// then attaches the surviving PP to whichever NP comes first in
/// surface order — the leading island.</para>
///
/// <para>"Weak collocation" = <c>oracle.Collocates(h, w, MinCount,
/// MinProb) == false</c> AND both unigrams present. Pairs with zero
/// observed unigram count are unverifiable and stay glued (conservative
/// default), which preserves the pre-ADR-25 behaviour for unseen vocab.</para>
/// </summary>
public static class NounPileupSplitter
{
    // Calibrated empirically against 683 captured trajectories of
    // corpus-derived + bootstrap sentences. MinNounPairCount=3 with
    // probability threshold 0.005 produced zero false-positive splits
    // on real narratives ("blue pen", "north bank", "black umbrella"
    // all stay glued). Lower thresholds (50 bigram, 0.0001–0.0005
    // probability) missed the kelp/north-bank "pileup" cases that A
    // should be splitting in the operator's design.
    public const ulong MinNounPairCount = 3;
    public const double MinNounPairProb = 0.005;

    public static IReadOnlyList<Chunk> SplitPileups(
        IReadOnlyList<Chunk> chunks,
        Vocab.Vocab vocab,
        Brabevex.Engine.Substrate.INgramOracle oracle)
    {
        System.ArgumentNullException.ThrowIfNull(chunks);
        System.ArgumentNullException.ThrowIfNull(vocab);
        System.ArgumentNullException.ThrowIfNull(oracle);

        // An empty oracle cannot verify any pair, so every NP stays glued and the input list is
        // returned as is rather than copied.
        if (oracle.IsEmpty) return chunks;

        var output = new List<Chunk>(chunks.Count);
        foreach (var chunk in chunks)
        {
            // NPs of fewer than three tokens pass through unchanged, so a bare two-noun pair is
            // never split even when it collocates weakly.
            if (chunk.Kind != ChunkKind.NP || chunk.Tokens.Count < 3)
            {
                output.Add(chunk);
                continue;
            }

            // Compute weak-pair cut points inside the NP. A cut at index i
            // means the NP splits BEFORE token i (so leading island ends at
            // i-1 and the trailing island starts at i). Multiple cuts allowed.
            var cuts = WeakPairCuts(chunk, vocab, oracle);
            if (cuts.Count == 0)
            {
                output.Add(chunk);
                continue;
            }

            output.AddRange(SplitAt(chunk, cuts));
        }
        return output;
    }

    /// <summary>
    /// A cut at i falls between tokens i-1 and i; for "kelp north bank" a weak kelp/north pair
    /// gives cuts [1], splitting into "kelp" and "north bank".
    /// </summary>
    private static List<int> WeakPairCuts(Chunk chunk, Vocab.Vocab vocab, Brabevex.Engine.Substrate.INgramOracle oracle)
    {
        var cuts = new List<int>();
        var toks = chunk.Tokens;
        for (int i = 1; i < toks.Count; i++)
        {
            var head = toks[i - 1];
            var modifier = toks[i];
            if (!IsNoun(head, vocab) || !IsNoun(modifier, vocab)) continue;
            // Checked before the unigram counts so that pairs that do collocate never reach the
            // oracle's unigram lookups.
            if (oracle.Collocates(head, modifier, MinNounPairCount, MinNounPairProb)) continue;
            // A noun never seen alone makes the pair unverifiable, so it stays glued rather than
            // being split on missing data.
            if (oracle.Unigram(head) == 0UL || oracle.Unigram(modifier) == 0UL) continue;
            cuts.Add(i);
        }
        return cuts;
    }

    private static bool IsNoun(TokenId t, Vocab.Vocab vocab)
    {
        // Only common and proper nouns count; any other class between two nouns breaks the
        // adjacency and blocks a cut there.
        var cls = vocab.Class(t.SurfaceId);
        return cls == OpClass.CommonNoun || cls == OpClass.ProperNoun;
    }

    private static List<Chunk> SplitAt(Chunk chunk, List<int> cuts)
    {
        var output = new List<Chunk>(cuts.Count + 1);
        int prev = 0;
        var boundaries = new List<int>(cuts);
        // The token count is appended as a final boundary so the trailing island from the last cut
        // to the end is always emitted.
        boundaries.Add(chunk.Tokens.Count);
        foreach (var cut in boundaries)
        {
            // Skips empty slices; cuts come strictly increasing from WeakPairCuts, so this only
            // guards a zero-width boundary.
            if (cut <= prev) continue;
            var slice = new TokenId[cut - prev];
            for (int k = 0; k < slice.Length; k++) slice[k] = chunk.Tokens[prev + k];
            // Start, End and HeadIndex are offsets relative to the original chunk's Start; for
            // Start=10 and cuts [1] over three tokens the pieces cover 10–11 and 11–13, with heads
            // 10 and 12.
            output.Add(new Chunk
            {
                Kind = ChunkKind.NP,
                Start = chunk.Start + prev,
                End = chunk.Start + cut,
                HeadIndex = chunk.Start + cut - 1,
                Surface = string.Empty,
                Tokens = slice,
                // ADR-34 §6: only the trailing sub-NP keeps the
                // relative-clause annex. Splitting NPs do not duplicate
                // the embedded verb argument; the appended chunk-level
                // tokens stay attached to whichever sub-NP they followed.
            });
            prev = cut;
        }
        // Trailing sub-NP inherits any appended-relative annex from the
        // original NP.
        if (output.Count > 0 && chunk.Relatives.Count > 0)
        {
            // Only the last island receives the relatives, so the annex is never duplicated across
            // the split pieces.
            output[^1] = output[^1] with { Relatives = chunk.Relatives };
        }
        return output;
    }
}
