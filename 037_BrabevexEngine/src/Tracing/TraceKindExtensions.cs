namespace Brabevex.Engine.Tracing;

/// <summary>
/// Any enum value with no arm of its own, such as Orchestration, falls through to "note". Render
/// pads tags to 10 characters, and "synthesize" and "brainstorm" use the full width.
/// </summary>
public static class TraceKindExtensions
{
    /// <summary>
    /// Short lowercase tag for an event class, used by the rendered trace and
    /// the stderr echo. Classes without a tag of their own read as "note".
    /// </summary>
    public static string Tag(this TraceKind kind) => kind switch
    {
        TraceKind.Compose => "compose",
        TraceKind.Substrate => "substrate",
        TraceKind.Beam => "beam",
        TraceKind.Verify => "verify",
        TraceKind.Repair => "repair",
        TraceKind.Research => "research",
        TraceKind.Ingest => "ingest",
        TraceKind.Decompose => "decompose",
        TraceKind.Compare => "compare",
        TraceKind.Synthesize => "synthesize",
        TraceKind.Brainstorm => "brainstorm",
        TraceKind.Inference => "inference",
        TraceKind.Intake => "intake",
        TraceKind.Note => "note",
        _ => "note",
    };
}
