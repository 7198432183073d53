using System.Text.Json.Serialization;

namespace Brabevex.Shared.Dto;

/// <summary>
/// Wire shape for <c>POST /sense/feedback</c>. The agent refuted a belief the Tier-1 relation
/// produced ("&lt;subject&gt; &lt;action&gt; &lt;assumed&gt;") and moved on to the given
/// <see cref="Chosen"/> action instead. The server moves weight from the assumed relation to
/// its complement and re-grounds the generation-time confidence: the engine's first acted-on
/// correction, closing the loop the Sense pair left open (<c>projects/sense/FUNCTION.md</c> —
/// "the agent overrides; the posterior stops").
/// </summary>
/// <param name="Subject">Subject of the refuted belief, e.g. "file".</param>
/// <param name="Assumed">The action the engine asserted, e.g. "close".</param>
/// <param name="Action">The relation class, e.g. "requires".</param>
/// <param name="Chosen">What the agent did instead, e.g. "have open" — optional evidence for
/// the correction trail.</param>
public sealed record SenseFeedbackRequest(
    string Subject,
    string Assumed,
    string Action,
    string? Chosen = null)
{
    /// <summary>Subject of the refuted belief, e.g. "file".</summary>
    [JsonPropertyName("subject")]
    public string Subject { get; init; } = Subject;

    /// <summary>The action the engine asserted, e.g. "close".</summary>
    [JsonPropertyName("assumed")]
    public string Assumed { get; init; } = Assumed;

    /// <summary>The relation class, e.g. "requires".</summary>
    [JsonPropertyName("action")]
    public string Action { get; init; } = Action;

    /// <summary>What the agent did instead, e.g. "have open" — optional evidence for the correction trail.</summary>
    [JsonPropertyName("chosen")]
    public string? Chosen { get; init; } = Chosen;
}
