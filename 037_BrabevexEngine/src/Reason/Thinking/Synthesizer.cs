using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.QaFrames;
using Brabevex.Engine.Reason.WorkingMemory;
using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.Reason.Thinking;

/// <summary>
/// T.21.4.e (new) — synthesis pass.
/// Combines sub-answers into a single user-facing reply per
/// arch/11 §7 SYNTHESIZE stage + arch/05 §15 EXPLORATION_AS_THINKING.
/// </summary>
public static class Synthesizer
{
    /// <summary>
    /// Always returns a string and never null. Returns empty only when there are no answers. With a
    /// frame, the frame's assembly wins if it is non-empty. Otherwise one answer, or a plan without
    /// explicit decomposition, passes through unchanged. Anything else is deduplicated by sentence
    /// across answers.
    /// </summary>
    public static string Synthesize(
        ThinkingPlan plan,
        IReadOnlyList<string> answers,
        ILanguage language,
        Tracer tracer,
        AFrameType? aFrame = null,
        AFrameMoveRequest? moveRequest = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(answers);
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(tracer);
        // This check must stay ahead of the answers[0] pass-through below, which would throw on an
        // empty list.
        if (answers.Count == 0)
        {
            tracer.Record(TraceKind.AnswerSynthesized, "no sub-answers to synthesize");
            return string.Empty;
        }

        // A.25.7 (2026-04-26) — PREFERRED PATH. When a typed a-frame is
        // supplied, hand off to AFrameMoveExecutor to produce the
        // assembled answer. Empty output falls through to the legacy
        // join path.
        if (aFrame is not null)
        {
            // A missing move request is normalised to Empty, so the trace can tell a plain
            // assembly from a requested one.
            var request = moveRequest ?? AFrameMoveRequest.Empty;
            string assembled = AFrameMoveExecutor.TryRealize(aFrame, answers, language, tracer, request);
            if (!string.IsNullOrEmpty(assembled))
            {
                tracer.Record(TraceKind.AnswerSynthesized,
                    request.IsEmpty
                        ? $"a-frame assembly live frame={aFrame.Id}"
                        : $"a-frame assembly live frame={aFrame.Id} move-request");
                return assembled;
            }
            tracer.Record(TraceKind.AnswerSynthesized,
                $"a-frame assembly empty frame={aFrame.Id}; legacy join");
        }

        // A plan that was not explicitly decomposed returns only the first answer, even when
        // several were supplied. Any later answers are discarded, not merged.
        if (!plan.ExplicitDecomposition || answers.Count == 1)
        {
            tracer.Record(TraceKind.AnswerSynthesized,
                "pass-through synthesis (single answer)");
            return answers[0];
        }

        // Sentence-level dedup. We split each sub-answer at sentence
        // boundaries using the active language's
        // ILanguage.IsSentenceTerminatorChar, so synthesis stays
        // language-neutral — no hardcoded punctuation glyphs.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var paragraphs = new List<string>();
        int kept = 0, dropped = 0;
        foreach (var a in answers)
        {
            var sentences = SplitSentencesLite(a, language);
            var bucket = new List<string>();
            foreach (var s in sentences)
            {
                // Sentences that differ only in letter case are treated as duplicates. The first
                // occurrence's original casing is kept, so "Water boils." followed by "water
                // boils." keeps only the first.
                var key = s.ToLowerInvariant();
                if (!seen.Add(key)) { dropped++; continue; }
                bucket.Add(s);
                kept++;
            }
            // An answer whose sentences were all duplicates adds no paragraph, so the paragraph
            // count can be lower than the answer count.
            if (bucket.Count > 0) paragraphs.Add(string.Join(' ', bucket));
        }
        tracer.Record(TraceKind.AnswerSynthesized,
            string.Format(CultureInfo.InvariantCulture,
                "joined {0} sub-answers into {1} paragraph(s); {2} sentences kept, {3} dropped",
                answers.Count, paragraphs.Count, kept, dropped));
        // Each surviving answer becomes one paragraph, separated by a blank line. Within a
        // paragraph, sentences are rejoined with single spaces, so the original whitespace between
        // them is lost.
        return string.Join("\n\n", paragraphs);
    }

    /// <summary>Split text into sentences using the active language's
    /// own <see cref="ILanguage.IsSentenceTerminatorChar"/>. A terminator
    /// ends a sentence only at the end of the text or before whitespace;
    /// trailing non-terminated content is preserved as one final
    /// sentence.</summary>
    public static IReadOnlyList<string> SplitSentencesLite(string text, ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(language);
        var sentences = new List<string>();
        var sb = new StringBuilder();
        var span = text.AsSpan();
        for (int i = 0; i < span.Length; i++)
        {
            char c = span[i];
            sb.Append(c);
            if (!language.IsSentenceTerminatorChar(c)) continue;
            // A terminator followed directly by a non-space character does not end a sentence. For
            // example, with '.' as a terminator, "3.5 m." stays one sentence.
            if (i + 1 < span.Length && !char.IsWhiteSpace(span[i + 1])) continue;
            // Trimming drops the whitespace left over from the previous boundary. A run made only
            // of whitespace yields no sentence.
            var s = sb.ToString().Trim();
            if (s.Length > 0) sentences.Add(s);
            sb.Clear();
        }
        var tail = sb.ToString().Trim();
        if (tail.Length > 0) sentences.Add(tail);
        return sentences;
    }
}
