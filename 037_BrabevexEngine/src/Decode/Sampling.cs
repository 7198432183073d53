namespace Brabevex.Engine.Decode;

/// <summary>
/// Beam selection — argmax or nucleus (top-p) sampling over per-token
/// score normalized by length.
///
/// <para>
/// Both methods sort beams on <see cref="Beam.PerTokenScore"/> (mean
/// per-token, length-normalized) rather than raw <see cref="Beam.Score"/>.
/// Raw cumulative score is length-biased: a 3-token beam with cumulative
/// score 1.5 looks "better" than a 20-token beam with 4.0 simply because
/// it carries fewer log-probability contributions, not because it
/// reasons better per token. Length normalization unbiases the
/// comparison across beams of different lengths.
/// </para>
/// </summary>
public static class Sampling
{
    /// <summary>
    /// Greedy beam selection: sort by per-token score descending,
    /// truncate to <paramref name="beamWidth"/>. Returns a new list;
    /// the input is not modified.
    /// </summary>
    public static List<Beam> Argmax(IList<Beam> beams, int beamWidth)
    {
        ArgumentNullException.ThrowIfNull(beams);
        var list = beams.ToList();
        // Highest per-token score first; List.Sort is unstable, so tied beams may come out in any
        // order.
        list.Sort((a, b) => b.PerTokenScore().CompareTo(a.PerTokenScore()));
        // A negative beamWidth makes RemoveRange throw; zero returns an empty list.
        if (list.Count > beamWidth) list.RemoveRange(beamWidth, list.Count - beamWidth);
        return list;
    }

    /// <summary>
    /// Default-seed sampling. When <paramref name="temperature"/> <b>≤ 0</b>,
    /// falls back to <see cref="Argmax"/>. Otherwise uses a wall-clock
    /// nanosecond seed — distinct calls produce different samples
    /// (use <see cref="SampleWithSeed"/> for reproducible results).
    /// </summary>
    public static List<Beam> Sample(IList<Beam> beams, int beamWidth, float temperature, float topP)
    {
        ArgumentNullException.ThrowIfNull(beams);
        if (temperature <= 0f) return Argmax(beams, beamWidth);
        // With no surplus beams there is nothing to sample, so all are kept without touching the
        // clock.
        if (beams.Count <= beamWidth) return beams.ToList();
        ulong seed = TimeSeedNanos();
        return SampleWithSeed(beams, beamWidth, temperature, topP, ref seed);
    }

    /// <summary>
    /// Seed-explicit nucleus sampling — reproducible for a given seed.
    /// The seed is passed by reference and updated in place across calls.
    ///
    /// <para>Sorts by per-token score (length-normalized) before
    /// exponentiation; raw cumulative score has short-beam bias.</para>
    /// </summary>
    public static List<Beam> SampleWithSeed(
        IList<Beam> beams, int beamWidth, float temperature, float topP, ref ulong seed)
    {
        ArgumentNullException.ThrowIfNull(beams);
        // Guards idx[0] below against an empty input.
        if (beams.Count == 0) return new List<Beam>();
        // Returning all beams here consumes no random draws, so the seed is left unchanged.
        if (beams.Count <= beamWidth) return beams.ToList();

        var idx = new (int i, float s)[beams.Count];
        for (int i = 0; i < beams.Count; i++) idx[i] = (i, beams[i].PerTokenScore());
        // Ranks by score descending; later arrays index by rank, and idx maps rank back to the
        // beam.
        Array.Sort(idx, (a, b) => b.s.CompareTo(a.s));

        float top = idx[0].s;
        var probs = new float[idx.Length];
        for (int i = 0; i < idx.Length; i++)
            probs[i] = MathF.Exp((idx[i].s - top) / temperature);
        float total = 0f;
        foreach (var p in probs) total += p;
        var scaled = new float[probs.Length];
        for (int i = 0; i < probs.Length; i++) scaled[i] = probs[i] / total;

        // Nucleus cutoff: smallest prefix where cumulative >= topP.
        float acc = 0f;
        // Even if topP is 0 or less, the loop keeps at least the top beam, so cutoff is at least
        // 1.
        int cutoff = 0;
        for (int i = 0; i < scaled.Length; i++)
        {
            acc += scaled[i];
            cutoff = i + 1;
            // Example: scaled 0.5, 0.3, 0.2 with topP 0.7 gives cutoff 2, since 0.5 + 0.3 reaches
            // 0.7.
            if (acc >= topP) break;
        }

        var nProbs = new float[cutoff];
        float nTotal = 0f;
        for (int i = 0; i < cutoff; i++) { nProbs[i] = scaled[i]; nTotal += nProbs[i]; }
        // Renormalises the kept nucleus so its probabilities sum to 1 before drawing.
        for (int i = 0; i < cutoff; i++) nProbs[i] /= nTotal;

        var picked = new List<int>(beamWidth);
        // No more beams can be picked than survived the cutoff, even if beamWidth is larger.
        int target = Math.Min(beamWidth, cutoff);
        while (picked.Count < target)
        {
            float r = LcgNextF32(ref seed);
            float accD = 0f;
            int chosen = 0;
            for (int i = 0; i < nProbs.Length; i++)
            {
                accD += nProbs[i];
                // If rounding leaves r above every running sum, chosen stays at 0.
                if (r <= accD) { chosen = i; break; }
            }
            // Picked entries are zeroed, so drawing an already-picked rank lands here and ends the
            // loop.
            if (nProbs[chosen] > 0f)
            {
                picked.Add(chosen);
                nProbs[chosen] = 0f;
                float rem = 0f;
                foreach (var p in nProbs) rem += p;
                if (rem <= 0f) break;
                // Renormalising after each pick makes this sampling without replacement.
                for (int i = 0; i < nProbs.Length; i++) nProbs[i] /= rem;
            }
            else
            {
                // Renormalization left zero (degenerate). Fall back to score order.
                for (int i = 0; i < cutoff && picked.Count < target; i++)
                    if (!picked.Contains(i)) picked.Add(i);
                break;
            }
        }

        var result = new List<Beam>(picked.Count);
        // Ranks map back through idx, so results come out in draw order, not score order.
        foreach (var rank in picked) result.Add(beams[idx[rank].i]);
        return result;
    }

    /// <summary>
    /// Wall-clock nanosecond seed. Distinct calls in any plausible
    /// interval produce distinct seeds.
    /// </summary>
    public static ulong TimeSeedNanos()
    {
        const long UnixTicksToNanos = 100L;
        // Ticks are 100 ns units, so multiplying by 100 gives nanoseconds since the Unix epoch.
        return (ulong)((DateTime.UtcNow.Ticks - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks) * UnixTicksToNanos);
    }

    private static float LcgNextF32(ref ulong state)
    {
        // 64-bit linear congruential step; overflow wraps modulo 2^64 because ulong arithmetic is
        // unchecked by default.
        state = state * 6364136223846793005UL + 1442695040888963407UL;
        // The top 24 bits divided by 2^24 give a float in [0, 1), which fits exactly in a float's
        // mantissa.
        return (state >> 40) / 16777216.0f;
    }
}
