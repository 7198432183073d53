namespace Brabevex.Engine.Reason.QaFrames;

using System.Diagnostics.CodeAnalysis;

/// <summary>
/// C9.8 — clarify classification + optional <b>engine-emitted</b> PE question fragment (user-facing ask only).
/// Post-C9.7 honesty demotion selects <see cref="ClarifyNeedClass.UserAsymmetric"/> when pack state cannot ground
/// the answer move; <see cref="ClarifyNeedClass.Researchable"/> signals dictionary/pack learning economics and
/// <b>must not</b> emit a user-facing clarify row in this slice (engine-only trace).
/// </summary>
public static class ClarifyMove
{
    /// <summary>User-asymmetric basis gap — eligible for optional PE fragment emission (PE decides delivery).</summary>
    public static ClarifyNeed UserAsymmetric(string text) =>
        new(text, ClarifyNeedClass.UserAsymmetric);

    /// <summary>Dictionary/pack researchable gap — engine learning metadata only; never emit user-facing clarify.</summary>
    public static ClarifyNeed Researchable(string text) =>
        new(text, ClarifyNeedClass.Researchable);

    /// <summary>True only for well-formed <see cref="ClarifyNeedClass.UserAsymmetric"/> with non-empty seed text.</summary>
    public static bool ShouldClarify(ClarifyNeed? need)
    {
        // A null need, a non-user-asymmetric class, or blank text all mean no clarify is asked.
        if (need is null)
        {
            return false;
        }

        if (need.Class != ClarifyNeedClass.UserAsymmetric)
        {
            return false;
        }

        return !string.IsNullOrWhiteSpace(need.Text);
    }

    /// <summary>
    /// When <see cref="ShouldClarify"/>, normalize seed into a user-facing fragment ending with <c>?</c>.
    /// PE composes; engine never authors final wording beyond trim + question-mark normalization.
    /// </summary>
    public static bool TryBuildClarifyFragment(
        ClarifyNeed? need,
        [NotNullWhen(true)] out string? fragment)
    {
        // The out value is null on every false return, matching the NotNullWhen(true) contract.
        fragment = null;
        if (need is null || !ShouldClarify(need))
        {
            return false;
        }

        // Rechecking blank text here keeps this method correct on its own even though
        // ShouldClarify already rejects it.
        string? raw = need.Text;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        string trimmed = raw.Trim();
        // A question mark is appended only when missing, so "Which one?" stays as is and "Which
        // one" becomes "Which one?".
        if (!trimmed.EndsWith('?'))
        {
            trimmed = trimmed + "?";
        }

        fragment = trimmed;
        return true;
    }
}
