/*
 * Defect records what the parser fell back to, with a kind, a message and the chunks involved, and
 * a Tag extension turns each listed kind into a short fixed string.
 */
using System.Collections.Generic;

namespace Brabevex.Engine.Grammar;

/// <summary>Read-out of what the parser defaulted to.</summary>
public sealed record Defect(
    DefectKind Kind,
    string Message,
    IReadOnlyList<Chunk> Context);

/// <summary>Stable wire-form tags for <see cref="DefectKind"/>.</summary>
public static class DefectKindExtensions
{
    /// <summary>
    /// Any value the switch does not list, such as an integer cast to the enum, returns "unknown"
    /// instead of throwing.
    /// </summary>
    public static string Tag(this DefectKind kind) => kind switch
    {
        DefectKind.MissingSubject     => "missing-subject",
        DefectKind.MissingVerb        => "missing-verb",
        DefectKind.CopulaWithoutComplement => "copula-no-comp",
        DefectKind.DanglingConj       => "dangling-conj",
        DefectKind.OrphanModifier     => "orphan-modifier",
        DefectKind.SubordWithoutVerb  => "subord-no-verb",
        DefectKind.UnclassifiedToken  => "unclassified",
        _                             => "unknown",
    };
}
