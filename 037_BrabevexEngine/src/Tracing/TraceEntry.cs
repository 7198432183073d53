namespace Brabevex.Engine.Tracing;

/// <summary>
/// One recorded event in a <see cref="Tracer"/>: an offset from the tracer's
/// clock anchor in microseconds, an event class, and a human-readable message.
/// </summary>
/// <param name="ElapsedUs">
/// Microseconds since the owning <see cref="Tracer"/>'s clock was started or
/// last reset — derived from <see cref="System.Diagnostics.Stopwatch"/> ticks
/// at capture.
/// </param>
/// <param name="Kind">Event class (orchestration vs. step vs. warning).</param>
/// <param name="Message">Human-readable detail line.</param>
/// <param name="Stage">Optional pipeline-stage tag.</param>
/// <param name="UserMessage">
/// Optional plain-English sentence the UI should surface to the person
/// when it asks WHY. When null, UIs SHOULD fall back to <see cref="Message"/>.
/// </param>
public sealed record TraceEntry(
    ulong ElapsedUs,
    TraceKind Kind,
    string Message,
    string? Stage = null,
    string? UserMessage = null);
