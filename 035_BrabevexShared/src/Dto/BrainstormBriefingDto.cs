using System.Text.Json.Serialization;

namespace Brabevex.Shared.Dto;

/// <summary>
/// Wire shape for <c>POST /sense/brainstorm</c> — the server-calibrated cross-cutting
/// briefing for a panel (the Oracle's reflect step: "every case that challenges how to see
/// this"). Grounded the same way as the Sense itself: every point carries its learned
/// relations as provenance, so a perspective is checkable against the graph, not trusted on
/// the model's word. This is the seam letter's grammar: perspectives are entered
/// <em>with consent</em> (the caller invokes them), are lean at point of use, and leave
/// ground truth the caller performs.
/// </summary>
/// <param name="Subject">The subject that was brainstormed.</param>
/// <param name="Panel">The panel preset used.</param>
/// <param name="Perspectives">The counter-views, in panel order.</param>
public sealed record BrainstormPanelBriefingDto(
    string Subject,
    string Panel,
    IReadOnlyList<BrainstormPerspectiveDto> Perspectives)
{
    /// <summary>The word that was brainstormed about.</summary>
    [JsonPropertyName("subject")]
    public string Subject { get; init; } = Subject;

    /// <summary>The panel preset id used.</summary>
    [JsonPropertyName("panel")]
    public string Panel { get; init; } = Panel;

    /// <summary>The counter-views, in panel order.</summary>
    [JsonPropertyName("perspectives")]
    public IReadOnlyList<BrainstormPerspectiveDto> Perspectives { get; init; } = Perspectives;
}

/// <summary>One acceptant's view inside a <see cref="BrainstormPanelBriefingDto"/>.</summary>
/// <param name="Label">The panel member's name, e.g. "contrarian".</param>
/// <param name="Points">The calibrated points — bare surface forms the caller reasons about.</param>
/// <param name="Sources">Provenance per point, aligned index-to-index: the point's strongest
/// learned relations (<c>"open|requires|file"</c>, weight shown) — what the point means
/// <em>here</em>, by the agent's own experience, not the model's word. Empty entry = a
/// calibration point with no learned substrate (still reachable, not described).</param>
/// <param name="Note">The lens's own reasoning for its picks.</param>
public sealed record BrainstormPerspectiveDto(
    string Label,
    IReadOnlyList<string> Points,
    IReadOnlyList<string> Sources,
    string Note)
{
    /// <summary>The panel member's name, e.g. "contrarian".</summary>
    [JsonPropertyName("label")]
    public string Label { get; init; } = Label;

    /// <summary>The calibrated points — bare surface forms the caller reasons about.</summary>
    [JsonPropertyName("points")]
    public IReadOnlyList<string> Points { get; init; } = Points;

    /// <summary>
    /// Provenance per point, aligned index-to-index with <see cref="Points"/>: the point's
    /// strongest learned relations (<c>"open|requires|file"</c>, weight shown) — what the
    /// point means <em>here</em>, by the agent's own experience, not the model's word. Empty
    /// entry = a calibration point with no learned substrate (still reachable, not described).
    /// </summary>
    [JsonPropertyName("sources")]
    public IReadOnlyList<string> Sources { get; init; } = Sources;

    /// <summary>The lens's own reasoning for its picks.</summary>
    [JsonPropertyName("note")]
    public string Note { get; init; } = Note;
}
