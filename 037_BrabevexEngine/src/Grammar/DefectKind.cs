namespace Brabevex.Engine.Grammar;

/// <summary>Structural defect found in a chunked sentence.</summary>
public enum DefectKind : byte
{
    /// <summary>
    /// Byte-backed defect codes; the numeric values are fixed, so append new defects at the end
    /// rather than renumbering.
    /// </summary>
    MissingSubject = 0,
    MissingVerb = 1,
    CopulaWithoutComplement = 2,
    DanglingConj = 3,
    OrphanModifier = 4,
    SubordWithoutVerb = 5,
    UnclassifiedToken = 6,
}
