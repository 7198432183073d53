namespace Brabevex.Engine.Primers;

/// <summary>
/// Per-step result returned by <see cref="PrimerExecutor"/>. The three
/// <see cref="PrimerStepStatus"/> values drive two different seeding-pipeline
/// decisions:
/// <list type="bullet">
///   <item><description>
///     <see cref="PrimerStepStatus.Answered"/> → unpriced. Response was read
///     and carries seed bytes, but the agent reported it did not know.
///   </description></item>
///   <item><description>
///     <see cref="PrimerStepStatus.Matched"/> → priced. The declared
///     <see cref="PrimerStep.ExpectContains"/> showed up in the response, so
///     this step is a seeding unit that flows forward to ContextManager.
///   </description></item>
///   <item><description>
///     <see cref="PrimerStepStatus.Skipped"/> → auto-skipped, not counted.
///     The step's <see cref="PrimerStep.StepHash"/> already appears as an
///     <c>Assimilated</c> record in the supplied <c>SpineGraph</c> with
///     <c>IncludesStepHash</c> = that value. Skipping a recorded step is
///     savings, not coverage gap.
///   </description></item>
/// </list>
/// </summary>
public sealed record PrimerStepOutcome(
    PrimerStep Step,
    PrimerStepStatus Status,
    string? Detail = null);
