/*
 * Immutable positional record pairing a MathOp with target and argument ids.
 */
using System.Collections.Generic;

namespace Brabevex.Engine.Reason.Thinking;

/// <summary>
/// Record equality compares ArgIds by reference, not by list contents; Scalar defaults to null.
/// </summary>
public sealed record MathConstraint(
    MathOp Op,
    string TargetId,
    IReadOnlyList<string> ArgIds,
    double? Scalar = null
);
