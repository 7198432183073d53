namespace Brabevex.Engine.Reason.Understanding;

/// <summary>A machine question INTERPRETATION — a <see cref="SetExpr"/> applied with its (optional) VALUE slot — before
/// evaluation. grammar.md §12.1: a <c>count</c> sits ONLY here, never inside a set shape ("how many before what exists" is
/// nonsense). Determinism-critical: same set + same φ, same plan.</summary>
public abstract record QueryPlan
{
    /// <summary>A stable one-liner for diagnostics (<c>--cells</c> literacy).</summary>
    public abstract string Describe();
}
