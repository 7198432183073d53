using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Reason.IntentIr;

/// <summary>
/// Substrate-side spelling-correction. The candidate source is the active vocab
/// (every term row, whatever its source domain).
///
/// Inputs:
///   - the active vocab; and
///   - an n-gram oracle (for the unigram-frequency floor and tiebreaker).
/// Output: the chosen vocab id, or <c>null</c> when no candidate qualifies.
/// </summary>
public static class SubstrateSpelling
{
    /// <summary>Words shorter than this are never corrected.</summary>
    public const int AutocorrectMinLen = 4;

    /// <summary>
    /// Minimum unigram frequency a candidate needs before a word shorter than six
    /// characters is rewritten to it. Longer words only need a candidate that was
    /// observed at least once.
    /// </summary>
    public const ulong AutocorrectMinFreq = 50UL;

    /// <summary>
    /// Bounded edit distance ≤ 1 — substitution, insertion, deletion, or
    /// adjacent transposition. Characters are compared exactly (no case folding).
    ///
    /// Semantics: strings whose lengths differ by more than one short-circuit to
    /// <c>false</c>. Equal lengths are walked in lockstep; a single mismatch passes,
    /// two mismatches pass only under the transposition rule (a[j] == b[j+1] &amp;
    /// a[j+1] == b[j] for the recorded first-mismatch index j). Unequal-length
    /// strings walk the longer one alongside the shorter with a single-mismatch
    /// budget; once the budget is spent any second skip is a miss.
    /// </summary>
    public static bool EditDistanceAtMostOne(string a, string b)
    {
        // Null strings throw rather than count as empty, so a null candidate never silently
        // matches a one-character word.
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);

        var la = a.Length;
        var lb = b.Length;
        // A length gap of two or more needs at least two inserts or deletes, so the character walk
        // is skipped. For example, "cat" against "carts" returns false here.
        if (Math.Abs(la - lb) > 1)
            return false;

        if (la == lb)
        {
            int mismatches = 0;
            int firstMismatch = -1;
            for (int idx = 0; idx < la; idx++)
            {
                if (a[idx] != b[idx])
                {
                    // Only the first mismatch index is kept. A transposition is tested at that
                    // index and the next one.
                    if (mismatches == 0) firstMismatch = idx;
                    mismatches++;
                    // A third mismatch can never be one edit or one adjacent swap, so the loop
                    // stops early.
                    if (mismatches > 2) return false;
                }
            }
            if (mismatches == 0) return true;
            if (mismatches == 1) return true;
            // mismatches == 2: require first mismatch + adjacent swap.
            if (firstMismatch < 0 || firstMismatch + 1 >= la) return false;
            // Two mismatches pass only as an adjacent swap. "form" against "from" swaps positions
            // 1 and 2, but "abcd" against "xbcy" has two mismatches that are not adjacent and
            // fails.
            if (a[firstMismatch] != b[firstMismatch + 1]
                || a[firstMismatch + 1] != b[firstMismatch])
            {
                return false;
            }
            // This rescans the string. Because exactly two mismatches were counted, the swapped
            // pair must hold both of them.
            return OnlyMismatchesAt(a, b, firstMismatch, firstMismatch + 1);
        }

        // Unequal lengths — walk the longer side alongside the shorter with a
        // single-mismatch skip on the longer.
        string longer;
        string shorter;
        (longer, shorter) = la <= lb ? (b, a) : (a, b);

        // This is the case where the lengths differ by exactly one. Only the longer index skips,
        // so a single insertion or deletion is all that is allowed.
        int i = 0, j = 0, used = 0;
        while (i < longer.Length && j < shorter.Length)
        {
            if (longer[i] == shorter[j])
            {
                i++;
                j++;
                continue;
            }
            if (used == 0)
            {
                // Skipping the extra character aligns "helo" with "hello". Any mismatch after that
                // fails.
                i++;       // skip mismatch on the longer side
                used = 1;
                continue;
            }
            return false;
        }
        // Leftover characters can only be one trailing extra on the longer side, such as "cat"
        // against "cats", so the loop ending on the shorter string still counts as a match.
        return true;
    }

    /// <summary>
    /// The caller must pass strings of equal length, since b is indexed with a's bounds.
    /// </summary>
    private static bool OnlyMismatchesAt(string a, string b, int i0, int i1)
    {
        for (int idx = 0; idx < a.Length; idx++)
            if (idx != i0 && idx != i1 && a[idx] != b[idx])
                return false;
        return true;
    }

    /// <summary>
    /// Substrate-side spelling-correction. Iterates the active vocab's term rows.
    /// A term that equals the lowercased word is returned directly. Otherwise,
    /// among candidates that pass (a) ≤ 1 edit, (b) the unigram-frequency floor,
    /// (c) dominant unigram frequency relative to the next-best candidate, picks
    /// the highest-frequency one. Returns the vocab id of the chosen candidate,
    /// or <c>null</c> when none qualifies.
    ///
    /// Every term row is visited and gated on equality of the first character
    /// and on length difference before <see cref="EditDistanceAtMostOne"/> runs.
    /// </summary>
    public static uint? Autocorrect(Context ctx, string word)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(word);

        // Words that start with a capital are left alone, because they are likely names. This
        // check runs before lowercasing, so "Teh" is never corrected.
        if (StartsUppercase(word)) return null;
        if (word.Length < AutocorrectMinLen) return null;

        var wLower = word.ToLowerInvariant();
        // The char is cast to a byte, so only its low 8 bits are compared. Characters outside
        // Latin-1 that share those bits also pass the gate, and the edit check still runs on them.
        var firstByte = (byte)wLower[0];
        var wLen = wLower.Length;

        uint? best = null;
        ulong bestFreq = 0;
        ulong secondFreq = 0;

        // Snapshot Count once.
        var total = ctx.Vocab.Count;
        for (uint id = 0; id < total; id++)
        {
            var cand = ctx.Vocab.Surface(id);
            if (cand.Length == 0) continue;
            if ((byte)cand[0] != firstByte) continue;          // first-byte gate
            var cLen = cand.Length;
            // This mirrors the length rule of the edit check. It is a cheap filter run before the
            // character walk.
            if (cLen + 1 < wLen || wLen + 1 < cLen) continue; // length-delta gate
            // This exact match is checked before the frequency floor, so a known word is returned
            // even if it is rare or has an id of zero frequency.
            if (string.Equals(cand, wLower, StringComparison.Ordinal)) return id; // the word is already known

            if (!EditDistanceAtMostOne(wLower, cand)) continue;

            // Frequency is looked up for the id with a zero second component, the same for every
            // candidate.
            var tok = TokenId.From(id, (byte)0);
            var freq = ctx.NgramOracle.Unigram(tok);

            // Frequency floor: shorter words need a well-attested candidate,
            // longer words only need one observed at least once.
            var minFreq = wLen >= 6 ? 1UL : AutocorrectMinFreq;
            // For example, a five-letter word needs freq ≥ 50, while a six-letter word needs only
            // 1.
            if (freq < minFreq) continue;

            if (best is null)
            {
                best = id;
                bestFreq = freq;
                continue;
            }

            // Ties keep the earlier id, and the tying frequency does not raise secondFreq. Two
            // equal leaders therefore leave secondFreq at an older value, which can let the
            // earlier one pass.
            if (freq > bestFreq)
            {
                // New leader — old leader becomes the second-best.
                secondFreq = bestFreq;
                best = id;
                bestFreq = freq;
                continue;
            }

            // A candidate that does not lead may still raise the runner-up, and that can later
            // block a correction.
            if (freq > secondFreq) secondFreq = freq;
        }

        if (best is null) return null;

        // Confidence threshold: the leader must dominate the next-best
        // candidate by 10×. An uncontested leader (secondFreq == 0) passes;
        // two near-equal candidates don't silently flip-flop.
        // 10 × secondFreq with saturating multiplication so a near-max u64
        // doesn't wrap.
        if (secondFreq > 0 && bestFreq < SaturatingMul(secondFreq, 10UL)) return null;

        return best;
    }

    private static bool StartsUppercase(string s) =>
        s.Length > 0 && char.IsUpper(s[0]);

    private static ulong SaturatingMul(ulong a, ulong b)
    {
        if (a == 0 || b == 0) return 0UL;
        // Dividing first detects the overflow before it happens, so the product clamps to
        // ulong.MaxValue instead of wrapping.
        return a > ulong.MaxValue / b ? ulong.MaxValue : a * b;
    }

    /// <summary>
    /// Parameter bundle for <see cref="Autocorrect"/>. <c>Vocab</c> supplies the
    /// candidate strings. <c>NgramOracle</c> supplies the unigram-frequency signal
    /// used both for the floor gate and the tiebreaker.
    /// </summary>
    public sealed record Context(
        Brabevex.Engine.Vocab.Vocab Vocab,
        INgramOracle NgramOracle);
}
