using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.Reason;

/// <summary>Fuzzy truth maintenance: a graded truth value in [0,1] DERIVED from the signals a
/// belief has (an edge existing, its Bayesian `strength`, and how many distinct corroborating sources
/// back it), plus a hedged band + speakable wording. Pure — no state. Graded, not binary.</summary>
public static class FuzzyTruth
{
    /// <summary>A held edge (nonzero but below this strength) is genuine "I'm not convinced".</summary>
    const double HeldStrengthCeiling = 0.4;

    /// <summary>Compute the fuzzy degree in [0,1]:
    /// edge doesn't exist ⇒ 0;
    /// else corroboration floor from <paramref name="sources"/> (1→0.65, 2→0.8, ≥3→0.9, otherwise 0.6),
    /// capped at 0.3 when <c>0 &lt; strength &lt; 0.4</c>. Pure.</summary>
    public static double Degree(bool edgeExists, double strength, int sources)
    {
        if (!edgeExists) return 0.0;
        double floor = sources switch { 1 => 0.65, 2 => 0.8, >= 3 => 0.9, _ => 0.6 };
        double d = floor;
        if (strength > 0.0 && strength < HeldStrengthCeiling)
            d = Math.Min(d, 0.3);                // genuinely held — "not convinced"
        return d;                               // already within [0,1]
    }

    /// <summary>Map a degree onto the five hedged bands.</summary>
    public static Band BandOf(double degree)
        => degree <= 0.0 ? Band.RuledOut
         : degree < 0.35 ? Band.Unlikely
         : degree < 0.60 ? Band.Possible
         : degree < 0.85 ? Band.Probable
         : Band.Certain;

    /// <summary>The single fixed, testable hedge phrase per band.</summary>
    public static string Hedge(Band band) => band switch
    {
        Band.Certain  => "almost certainly",
        Band.Probable => "probably",
        Band.Possible => "possibly",
        Band.Unlikely => "unlikely",
        _             => "not that I can tell",
    };

    /// <summary>Wrap a graded fact as an <see cref="InferenceRecord"/> (mode
    /// <see cref="ReasoningMode.Fuzzy"/>) citing the claim and the strength + corroboration basis,
    /// with a reply carrying the hedge + degree.</summary>
    public static InferenceRecord ToInference(string claim, double degree, Band band, double strength, int sources)
        => new(ReasoningMode.Fuzzy,
               new[] { claim },
               new[] { $"strength {strength:F2}, {sources} corroborating source{(sources == 1 ? "" : "s")}" },
               $"{Hedge(band)} — {claim} (degree {degree:P0}, {band})",
               "graded truth from corroboration + decayed strength; hedged rather than asserted binary");

    public enum Band { RuledOut, Unlikely, Possible, Probable, Certain }
}
