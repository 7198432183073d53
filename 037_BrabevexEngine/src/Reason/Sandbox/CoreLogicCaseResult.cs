namespace Brabevex.Engine.Reason.Sandbox;

/// <summary>
/// Pass/fail one subset case against a candidate. Deterministic — same candidate fold → same outcome.
/// </summary>
public sealed record CoreLogicCaseResult(bool Passed, string? Message);
