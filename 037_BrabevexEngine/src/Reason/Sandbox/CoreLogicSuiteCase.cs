namespace Brabevex.Engine.Reason.Sandbox;

/// <summary>
/// One deterministic trial inside an <see cref="CoreLogicSuiteSubset"/>.
/// <para>
/// Plant cases pass <see cref="IsHonestyPlant"/> = true so the loader and runner can log plant outcomes
/// without treating them as recipe acceptance.
/// </para>
/// </summary>
public sealed record CoreLogicSuiteCase(
    string CaseId,
    string Axis,
    bool IsHonestyPlant,
    Func<CoreLogicCaseContext, CoreLogicCaseResult> Run)
{
    /// <summary>Validate case identity and ensure a trial delegate is wired.</summary>
    public void Validate()
    {
        // Whitespace-only ids and axes are rejected too, not just null or empty ones.
        ArgumentException.ThrowIfNullOrWhiteSpace(CaseId);
        ArgumentException.ThrowIfNullOrWhiteSpace(Axis);
        // A null delegate is caught at validation instead of when the trial runs.
        ArgumentNullException.ThrowIfNull(Run);
    }
}
