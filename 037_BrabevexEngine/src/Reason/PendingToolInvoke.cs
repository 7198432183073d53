namespace Brabevex.Engine.Reason;

/// <summary>
/// A tool-figure invocation offered and awaiting confirmation (P5-SEA
/// Stage 13): the user prompt named the figure's invocation head; the
/// engine asks "shall we research it" BEFORE any network access — the
/// research-offer sequencing, where the offer is the
/// <c>language.tools.invoke_offer_template</c> form. Session-scoped:
/// cleared when the next turn advances, or after one turn when declined.
/// </summary>
/// <param name="ToolId">The offered figure's id.</param>
/// <param name="Plan">The multi-step prompt whose whole plan runs on confirmation; null for one tool.</param>
public sealed record PendingToolInvoke(string ToolId, string? Plan = null);
