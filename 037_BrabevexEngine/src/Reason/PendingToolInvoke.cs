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
public sealed record PendingToolInvoke(string ToolId);
