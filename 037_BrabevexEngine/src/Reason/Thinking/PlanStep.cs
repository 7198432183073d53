/*
 * Byte-backed enums for a plan step's kind and its outcome; Compose and Success are the zero
 * defaults.
 */
namespace Brabevex.Engine.Reason.Thinking;

public enum PlanStepKind : byte
{
    Compose = 0,
    Compare = 1,
    Compute = 2,
    Tool = 3,
    Research = 4,
}

public enum StepOutcomeKind : byte
{
    Success = 0,
    Empty = 1,
    Failed = 2,
    MissingPremise = 3,
    Stopped = 4,
    Reused = 5,
}
