using System.Collections.Generic;
using System.Linq;
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Reason.IntentIr;

/// <summary>
/// A discourse-content proposition — the TRIPLE shape from the codebook.
/// Subject/Object are APPS positions; Relation is the self-describing verb.
///
/// Canonical triple (docs/run-annotation-and-assessment.md):
///   (A-agt relates-to P-img.)        identity    (PROP §1.2)
///   (Evt did A-agt [-> A-rcp].)      event       (PROP §1.3)
///   (Agt communicated P-img to A.)   quotation   (PROP §1.5)
///   (Agt denies/confirms P.)         stance      (PROP §1.4)  Kind=Denies/Confirmed
///   (P1 caused-by P2.)               causal      (PROP §1.6)  Kind=CausedBy
///   (S inferred P.)                  belief      (PROP §1.7)  Kind=Inferred
///
/// Surface residue stays in Args as positional evidence (Filled/Open). The quad
/// wording (cmu-codebook §3.3.1: predicate1/predicate2) is useful; the (aasserted
/// ...) brace form is Explicit-Schema embodiment and is not.
/// </summary>
public sealed record ContentProp(
    string Subject,
    string Relation,
    string Object,
    IReadOnlyList<ContentArg> Args,
    TripleRelation Kind = TripleRelation.Did)
{
    /// <summary>A compact single-line description for tests and annotation surfaces.</summary>
    public string Describe()
    {
        // A null or empty subject prints as "?subject", so the slot is never blank and the
        // pipe-separated fields keep their positions.
        var s = Subject is { Length: > 0 } ? Subject : "?subject";
        // With no object, the first open arg stands in (for example "?rcp"); with neither, the
        // field is left empty, giving "s|rel|".
        var o = Object is { Length: > 0 } ? Object : Args.OfType<ContentArg.Open>().FirstOrDefault()?.Describe() ?? "";
        // Every arg, including the open one already used as object, is listed again in brackets;
        // an empty list adds no brackets at all.
        var residue = Args.Count == 0 ? "" : " [" + string.Join(',', Args.Select(a => a.Describe())) + "]";
        return $"{s}|{Relation}|{o}{residue}";
    }
}
