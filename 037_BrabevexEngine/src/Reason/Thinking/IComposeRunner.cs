namespace Brabevex.Engine.Reason.Thinking;

using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Decode;
using Brabevex.Engine.Tracing;
using ParagraphResult = Brabevex.Engine.Compose.Paragraph.SubjectParagraph;

/// <summary>
/// Both methods return null when no grounded paragraph exists, and the caller then falls back to an
/// honest-no reply.
/// </summary>
public interface IComposeRunner
{
    /// <summary>
    /// Compose a structurally-grounded paragraph for a single-topic prompt
    /// (auto-repaired noun or claim-subject). Returns null when the
    /// fact-direct walk cannot yield a grounded paragraph for the subject
    /// now in scope — the caller (Thinking.StreamThinkingChunksAsync)
    /// then refuses with debug="honest-no" rather than firing a
    /// prompt-DSP attempt.
    /// </summary>
    public ParagraphResult? RepairSubjectParagraph(
        string subject,
        int perSubjLimit,
        ComposerKnobs knobs,
        Tracer? tracer);

    /// <summary>
    /// Multi-topic form; perTopicLimit caps the facts taken from each subject in the list.
    /// </summary>
    public ParagraphResult? RepairMultiTopicParagraph(
        IReadOnlyList<string> subjects,
        int perTopicLimit,
        ComposerKnobs knobs,
        Tracer? tracer);
}
