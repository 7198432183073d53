using Brabevex.Engine.Compose.Forms;

namespace Brabevex.Engine.Reason;

/// <summary>
/// User-requested form output offered and awaiting the user's word:
/// compiled candidate structures for a
/// recognized <c>output_forms</c> form request ("write me a haiku")
/// are staged here and NOT emitted as prose; the reply announces the
/// option count and the next ACCEPT-class turn emits option 1 as the
/// output (north-star-2026-07-30 Q3) and drops the proposal, while a DECLINE-class turn drops
/// it and renders a normal reply. Session-scoped: cleared when the
/// next turn arrives, after one turn when the user accepts or
/// declines, and on <see cref="Session.Reset"/>.
/// </summary>
/// <param name="Form">The offered form's name (e.g. "haiku").</param>
/// <param name="Topic">The requested topic — ground truth carried
/// into the option's skeleton slots on accept.</param>
/// <param name="Options">Every candidate structure the form compiled
/// for the topic (the user-requested form is the agency-mode exception
/// to the cap-1 default, copy §3.5). No text content of any kind.</param>
public sealed record FormProposal(
    string Form,
    string Topic,
    IReadOnlyList<IReadOnlyList<DocumentSection>> Options);
