namespace Brabevex.Engine.Reason.Thinking;

/// <summary>
/// The verb of a SUBJECT → TARGET relation in the domain-agnostic relation/operator DSL.
/// </summary>
public enum RelationKind : byte
{
    /// <summary>The <c>isa(A, Meaning(X))</c> relation (the native sense of A); it
    /// re-expresses the same materialization the conceptual anchors produce.</summary>
    Anchor = 0,

    /// <summary>A monomial product of variable roles plus symbolic own-dim edges and
    /// an optional per-item calibration literal that never enters the shape.</summary>
    Affine = 1,
    Leaf = 2,
}
