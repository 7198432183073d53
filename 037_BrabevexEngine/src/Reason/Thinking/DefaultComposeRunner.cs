/*
 * Builds subject paragraphs from plain text returned by an optional describe callback. A single
 * subject gets its description as one line verified as substrate, or an empty paragraph when
 * nothing comes back. It may then gain an insight section produced by InsightWeaveMove against a
 * composer context derived from the stored context. The multi-topic variant describes each subject
 * separately and joins whatever comes back into one paragraph keyed by the comma-joined subject
 * list.
 */
using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Compose.Plan;
using Brabevex.Engine.Decode;
using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.Reason.Thinking;

public sealed class DefaultComposeRunner : IComposeRunner {
    private readonly Brabevex.Engine.Compose.Paragraph.ComposeSubstrate.Context _ctx;
    private readonly Func<string, string?>? _substrateDescribe;

    public DefaultComposeRunner(
        Brabevex.Engine.Compose.Paragraph.ComposeSubstrate.Context ctx,
        Func<string, string?>? substrateDescribe = null) {
        ArgumentNullException.ThrowIfNull(ctx);
        _ctx = ctx;
        _substrateDescribe = substrateDescribe;
    }

    public SubjectParagraph RepairSubjectParagraph(
        string subject, int perSubjLimit, ComposerKnobs knobs, Tracer tracer) {
        // A missing callback and a blank description are handled alike: both give an empty
        // paragraph.
        var docSurface = _substrateDescribe?.Invoke(subject);
        SubjectParagraph paragraph;
        if (string.IsNullOrWhiteSpace(docSurface)) {
            paragraph = HonestNull(subject);
            tracer.Record(TraceKind.Wall,
                paragraph.Sentences.Count == 0
                    ? $"substrate: subject=\"{subject}\" empty → honest null"
                    : $"substrate: subject=\"{subject}\"");
        } else {
            paragraph = FromSubstrate(subject, docSurface);
            tracer.Record(TraceKind.Wall, $"substrate: subject=\"{subject}\"");
        }

        // Insights are attached only to a paragraph that already has content, so an empty result
        // stays empty.
        if (knobs.Insights && paragraph.Sentences.Count > 0)
            AppendInsights(subject, knobs, tracer, paragraph);
        return paragraph;
    }

    private static SubjectParagraph HonestNull(string subject) =>
        new() { Subj = subject, Key = subject };

    private static SubjectParagraph FromSubstrate(string subject, string document) => new() {
        Subj = subject,
        Key = subject,
        Sentences = { document },
        Lines = { new ComposedLine { Sentence = document, Verify = "substrate" } },
        Emitted = 1,
        Total = 1,
    };

    private void AppendInsights(
        string subject, ComposerKnobs knobs, Tracer tracer, SubjectParagraph paragraph) {
        // Copies the composer context with the category quality gate taken from the knobs.
        var ctx = new MoveContext(
            _ctx.AsComposerContext() with { CategoryQualityGate = knobs.CategoryQualityGate },
            subject,
            knobs.Register,
            tracer);
        var st = new PlanState();
        var mv = knobs.LowQualityInsights ? InsightWeaveMove.Full : InsightWeaveMove.Default;
        mv.Apply(ctx, st);
        if (st.Sentences.Count == 0) return;

        // The section is a markdown rule followed by the italic label and the insight sentences
        // joined by spaces, stored as one sentence. Emitted still grows by the number of insight
        // sentences, while Total stays unchanged.
        var section = "\n\n---\n*" + _ctx.Language.InsightSectionLabel + "*\n\n" + string.Join(" ", st.Sentences);
        paragraph.Sentences.Add(section);
        paragraph.Lines.Add(new ComposedLine { Sentence = section, Verify = "insight" });
        paragraph.Emitted += st.Sentences.Count;
        foreach (var s in st.Sentences)
            tracer.Record(TraceKind.Wall, $"insight: {s}");
    }

    public SubjectParagraph RepairMultiTopicParagraph(
        IReadOnlyList<string> subjects, int perTopicLimit, ComposerKnobs knobs, Tracer tracer) {
        var key = string.Join(", ", subjects);
        if (_substrateDescribe is null) {
            tracer.Record(TraceKind.Wall, $"substrate: multi-topic=\"{key}\" no-describe → honest null");
            return HonestNull(key);
        }
        var gathered = new List<string>();
        // Subjects with blank descriptions are skipped and only successes are traced; the
        // paragraph is empty only if every subject came back blank.
        foreach (var subj in subjects) {
            var raw = _substrateDescribe(subj);
            if (!string.IsNullOrWhiteSpace(raw)) {
                gathered.Add(raw!.Trim());
                tracer.Record(TraceKind.Wall, $"substrate: multi-topic side=\"{subj}\" ok");
            }
        }
        if (gathered.Count == 0) {
            tracer.Record(TraceKind.Wall, $"substrate: multi-topic=\"{key}\" empty → honest null");
            return HonestNull(key);
        }
        var joined = string.Join("\n\n", gathered);
        tracer.Record(TraceKind.Wall, $"substrate: multi-topic=\"{key}\" sides={gathered.Count}");
        return FromSubstrate(key, joined);
    }
}
