using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.Compose.Plan;

/// <summary>
/// What a move's realizer can read: the subject model (via the compose query context) and the
/// register shaping its words.
/// </summary>
/// <remarks>
/// Deliberately NOT the questioning — moves carry their own reading from the substrate
/// projections and prepositional triads reachable through
/// <see cref="Paragraph.SubstrateSubjectQuery.Context"/>. A wording move shapes surface and
/// resolves names, it cannot widen the reading.
/// </remarks>
public sealed record MoveContext(
    SubstrateSubjectQuery.Context Compose,
    string Subject,
    RegisterProfile Register,
    Tracer Tracer);
