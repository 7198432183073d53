namespace Brabevex.Engine.Substrate;

/// Spec §V1'.2c. Per-class exponential decay: strength(t) = strength(0) * 2^(-(t-lastSeen)/
/// halfLife), with NO reinforcement while a fact lies idle between observations. The one
/// claim the whole two-tier performance rests on is that "idle" is, for every Core class, a
/// REAL property of that fact's life rather than an artifact of how a benchmark happens to be
/// scheduled (see FactClass's remarks): the decay clock is elapsed time since the fact was
/// LAST ACTUALLY OBSERVED, never an ask counter.
public static class FactDecay
{
    /// Spec §V1'.2c: "roughly 30 days" for the volatile Episodic class — a real human-scale
    /// bound on how long an unobserved fact's weight persists. Stated explicitly, in SECONDS,
    /// not as a ratio against EntityStructuralHalfLifeSeconds, so changing that constant
    /// cannot silently change Episodic's effective decay.
    public const double EpisodicHalfLifeSeconds = 2.592e6; // 30 d

    /// Spec §V1'.2c: "roughly 180 days" — the measured re-observation interval for established
    /// person/place/concept facts.
    public const double EntityStructuralHalfLifeSeconds = 1.5552e7; // 180 d

    /// Spec §V1'.2c: "roughly 2 years" — the CoreStore budget at the measured 10^5–10^6
    /// ungrounded-fact scale. The half-life is that budget, not just a forgetting-rate knob.
    public const double CoreHalfLifeSeconds = 6.3072e7; // ≈730 d

    /// Spec §V1'.2c half-life table. Curated never decays at all: its strength stays at its
    /// origin prior forever, the deterministic rule §V1'.7 relies on. Named constants, not
    /// magic literals — same hygiene as Tokens.ScopeStrength (spec §2g).
    public static double HalfLifeSeconds(FactClass c) => c switch
    {
        FactClass.Curated => double.PositiveInfinity,

        // Fundamental and learned individually-curated claims each live to ~2 years, as a
        // budget decision (spec §V1'.2b's split rationale), not a per-class correctness
        // boundary (§0e) — already under the CoreHalfLifeSeconds consolidation.
        FactClass.KindStructural => CoreHalfLifeSeconds,
        FactClass.Causal => CoreHalfLifeSeconds,

        // Spec §V1'.2c: person/place/concept facts lose trust roughly every 180 days of no
        // re-observation — "Was Nargothrond a city?" refreshes nothing there, and the fact
        // decays on schedule.
        FactClass.EntityStructural => EntityStructuralHalfLifeSeconds,

        // Spec §V1'.2c limitation, stated not hidden: Episodic facts lose trust in roughly 30
        // days.
        _ => EpisodicHalfLifeSeconds,
    };

    /// Spec §V1'.2c: strength(t) = strength(0) * 2^(-(t - lastSeen)/halfLife). Pure and
    /// deterministic — same inputs, same output — so the strength store stays validatable in
    /// isolation (spec §V1'.9). Times are UnixSeconds, as in Substrate.Source (§0b).
    public static double Decayed(double strength, ulong lastSeenUnix, ulong nowUnix, FactClass c)
    {
        // Curated maps to infinity, and returning strength directly avoids computing elapsed/∞ and
        // keeps the value exactly at its prior.
        var half = HalfLifeSeconds(c);
        if (double.IsPositiveInfinity(half))
        {
            return strength;
        }
        // A lastSeen later than now is treated as zero elapsed, so clock skew cannot raise
        // strength above its stored value or underflow the unsigned subtraction.
        var elapsed = nowUnix > lastSeenUnix ? nowUnix - lastSeenUnix : 0UL;
        // For example, Episodic strength 8 unseen for 60 days is two half-lives: 8 × 0.5² = 2.
        return strength * System.Math.Pow(0.5, elapsed / half);
    }

    /// Spec §V1'.2c: REINFORCEMENT, not the decayed value itself — each new observation of the
    /// same triple adds its weight onto whatever that fact's decayed strength has since dropped
    /// to.
    public static double Reinforce(double strength, ulong lastSeenUnix, ulong nowUnix, FactClass c, double observationWeight = 1.0)
        => Decayed(strength, lastSeenUnix, nowUnix, c) + observationWeight;
}
