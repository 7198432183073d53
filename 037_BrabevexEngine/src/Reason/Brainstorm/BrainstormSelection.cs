using Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Reason.Brainstorm;

/// <summary>
/// One perspective's view of a subject — that lens's own relevant facts. There is deliberately NO score, rank,
/// or winner across perspectives.
/// </summary>
/// <param name="LensId">The lens's id (<see cref="Lens.Id"/>).</param>
/// <param name="Label">The lens's human label for display (<see cref="Lens.DisplayLabel"/>).</param>
/// <param name="Facts">The top-K most relevant gathered records for this perspective, selected by that lens's
/// own predicate.</param>
/// <param name="Research">What this perspective's own auto-research did before the selection ran — stamped by
/// <see cref="BrainstormOrchestrator.SelectWithResearch"/>. <c>null</c> for the selection-only
/// <see cref="BrainstormOrchestrator.Select"/>, which pulls nothing new.</param>
public sealed record PerspectiveSelection(
    string LensId,
    string Label,
    IReadOnlyList<Record> Facts,
    PerspectiveResearch? Research = null);

/// <summary>
/// What one perspective's inquiry did to the subject's evidence. Whether a perspective's own inquiry came
/// back with nothing is recorded, never hidden.
/// </summary>
/// <param name="Ran">Whether any question was issued for this perspective.</param>
/// <param name="QueriesIssued">Perspective questions issued for this lens.</param>
/// <param name="RecordsAdded">New records added by this lens's research during this pass.</param>
public sealed record PerspectiveResearch(bool Ran, int QueriesIssued, int RecordsAdded);

/// <summary>
/// The orchestrator's whole result — every perspective's take on a subject, with no comparison across
/// perspectives. Immutable: <see cref="BrainstormOrchestrator"/> builds a fresh one per call.
/// </summary>
/// <param name="Subject">The subject brainstormed.</param>
/// <param name="BraintrustName">The name of the panel that was convened.</param>
/// <param name="FactsConsidered">How many gathered facts were considered.</param>
/// <param name="Perspectives">Each perspective's relevant facts, in the braintrust's panel order.</param>
public sealed record BrainstormSelection(
    string Subject,
    string BraintrustName,
    int FactsConsidered,
    IReadOnlyList<PerspectiveSelection> Perspectives);
