namespace Brabevex.Engine.Reason;

/// <summary>
/// Affect-Mirror axis (cognition.affect-mirror in
/// docs/design/fidelity-personality-affect.md; O352). Three values, orthogonal
/// to <see cref="SubscriptionTier"/> and <see cref="Intent"/>. Phrase arrays in
/// <c>UnresolvedPhraseCatalog</c> (Fidelity.Personality.*) supply per-(intent × affect)
/// register. Free tier always reports Neutral.
///
/// Affect is emotional ↔ Value-group (and truth). Per the round-1
/// orthogonality refactor, the Affect axis was carved OUT of the Intent
/// enum (retired the legacy emotional intent kinds) because the two
/// axes were tangled — the same surface ("can't compute that yet") mirrored
/// (Intent · Affect) = (Query · Urgent=1) in some register slots and
/// (Query · Neutral) in others, with no way to express the off-diagonal
/// cell (e.g., a non-urgent task-decline). Carving Affect off lets all
/// (Intent · Affect) combinations be expressed.
///
/// <para><b>Worked example.</b> Substrate fires (TaskDecline,
/// CantCompute, SubscriptionTier.Free, UserAffect.Urgent). Resolver
/// reads catalog row (Intent=Request, Sub=Free, Affect=Urgent) →
/// "Can't compute that yet — but I can point you at where to look."
/// Without the affect axis, register selection would either pretend
/// the user wasn't urgent (Neutral) or have to mutate the Intent
/// (which would mis-report it as a CognitionTrace statement). The
/// Affect axis lets the same (Intent · Sub) pair carry distinct
/// schoolyard vs. urgent surfaces while the Substrate path is
/// bit-for-bit identical
/// (<c>ResolveIntegrationTests.IntegrateAsync_AffectAxis_DoesNotChangeSubstratePath</c>).</para>
///
/// <para>Reference candidates consulted (none public-distilled-adopted —
/// LALR(1) register axes are negative space; per
/// project_external_reference_strictly_additive).</para>
/// </summary>
public enum UserAffect
{
    /// <summary>Default. Used on the Free tier (no incoming-affect detection) and
    /// for paid prompts where the resolver classifier returns no signal.</summary>
    Neutral = 0,

    /// <summary>"urgent" / "ASAP" / "right now" — schoolyard urgency per role.</summary>
    Urgent = 1,

    /// <summary>"this is confusing" / "i'm stuck" / "no idea what to do"
    /// — guided; meta + concrete-example first.</summary>
    Frustrated = 2,

    /// <summary>jokes / sarcasm / lol — matches register; avoids deflection
    /// or forced therapy talk.</summary>
    Humorous = 3,

    /// <summary>"could you please" / "i would like" / "kindly" — polite formal.</summary>
    Formal = 4,
}
