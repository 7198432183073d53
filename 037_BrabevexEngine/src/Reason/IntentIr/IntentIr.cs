namespace Brabevex.Engine.Reason.IntentIr;

using System;
using System.Collections.Generic;
using System.Linq;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

/// <summary>
/// SA-S18-N01: the language-neutral intent IR.  Carries the pragmatic
/// force, the cleaned content and typed task, and the task's needs.
/// A question shares one <see cref="IntentIr"/> with its English and
/// Indonesian renderings wherever the geometry covers it.
///
/// <para>
/// Three passes produce it, all in <see cref="IntentIrBuilder"/>: repair
/// -> read (force, cleaned content, typed task) -> need (from the task).
/// </para>
///
/// <para>
/// What is deliberately NOT here: <c>Op</c> (a kernel verb), entity ids,
/// corpus tallies.  The <em>language</em> of the IR is the surface/needs
/// spelling throughout.
/// </para>
/// </summary>
public sealed record IntentIr(
    SpeechForce Force,
    string OriginalText,
    string WorkingText,
    IReadOnlyList<ContentProp> Content,
    IntentTask? Task,
    IReadOnlyList<IntentNeed> Needs,
    IReadOnlyList<SpellingRepair> Repairs)
{
    /// <summary>Human-readable form for <c>/ir</c> and test failures.</summary>
    public string Describe()
    {
        var parts = new List<string> { "force=" + Force.ToString().ToLowerInvariant() };
        if (Task is not null) parts.Add("task=" + Task.Describe());
        if (Content.Count > 0) parts.Add("content=[" + string.Join(';', Content.Select(c => c.Describe())) + "]");
        if (Needs.Count > 0) parts.Add("needs=[" + string.Join(',', Needs.Select(n => n.Describe())) + "]");
        if (Repairs.Count > 0) parts.Add("repairs=[" + string.Join(',', Repairs.Select(r => r.Describe())) + "]");
        return string.Join(' ', parts);
    }
}

/// <summary>
/// The <see cref="IntentIr"/> reader: repair, then the task geometry over
/// the repaired text, then force, content, and needs.
/// </summary>
public static class IntentIrBuilder
{
    /// <summary>
    /// Reads <paramref name="text"/> with the stores in <paramref name="ctx"/>.
    /// When <paramref name="isKnownWord"/> is absent, a word is known when the
    /// context's vocab has an id for it (every word is known without a vocab).
    /// The vocab also lets a verb-led piece read as <see cref="SpeechForce.Do"/>.
    /// </summary>
    public static IntentIr Build(
        Context ctx,
        string text,
        Func<string, bool>? isKnownWord = null)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(text);

        var known = isKnownWord;
        if (known is null)
        {
            var vocab = ctx.Vocab;
            // Without a vocab every word counts as known, so the task geometry never rejects a
            // word as unknown.
            if (vocab is null) known = _ => true;
            else known = w => vocab.TryGetId(w, out _);
        }

        var language = ctx.Language;
        var readContext = new PromptRead.Context(ctx.Language, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.NgramOracle);
        var (repaired, repairs) = PromptRead.RepairSpelling(readContext, text);

        // --- force, cleaned content, typed task ------------------------------
        var pieces = SentencePieces(language, repaired);
        if (pieces.Count == 0)
        {
            // Blank or whitespace-only input: the result has no pieces, so it reads as a bare
            // Assert with no content, task or needs, but it still carries the repairs.
            return new IntentIr(
                SpeechForce.Assert, text, repaired,
                Array.Empty<ContentProp>(), null,
                Array.Empty<IntentNeed>(), repairs);
        }

        var tasks = new List<IntentTask>();
        // Ask is only a placeholder: force2 uses it only when some piece produced a task, and that
        // piece then overwrites it.
        var force = SpeechForce.Ask;
        var content = new List<ContentProp>();
        var sawWrite = false;
        var sawCommand = false;
        foreach (var piece in pieces)
        {
            // The words come from the trimmed piece with its terminators removed, but DetectForce
            // also gets the raw piece, so it can still see a trailing '?'.
            var words = language.SplitWords(language.TrimSentenceTerminators(piece.Trim()));
            var pieceForce = DetectForce(language, piece, words, ctx.Vocab);
            if (pieceForce == SpeechForce.Write) sawWrite = true;
            if (pieceForce == SpeechForce.Command) sawCommand = true;
            var triples = PromptRead.ExtractTriples(readContext, piece);
            // Content is collected from every piece, Write and Command ones included, even though
            // those pieces cannot supply the task.
            content.AddRange(MapContent(triples, pieceForce));
            // A WRITE or COMMAND piece never decides the read's TASK.
            if (pieceForce == SpeechForce.Write || pieceForce == SpeechForce.Command) continue;
            var task = IntentGeometry.ComposeTask(language, known, piece);
            // Fallback for who/what leads that the geometry does not type: the remaining topic
            // becomes a Describe task whose subject and focus are the same span.
            if (task is null && IntentIrLeads.IsWhoOrWhatLead(language, piece))
            {
                var topic = TryWhoWhatTopic(language, piece, words);
                if (topic is not null) task = new IntentTask.DescribeTask(topic, topic);
            }
            if (task is null) continue;
            // A conjoined task is flattened into its parts, so several pieces each giving a
            // conjunction still end in one flat ConjoinTask below.
            if (task is IntentTask.ConjoinTask conj) tasks.AddRange(conj.Parts);
            else tasks.Add(task);
            // The LAST task-bearing piece's force leads.
            force = pieceForce == SpeechForce.Assert ? SpeechForce.Ask : pieceForce;
        }

        // Zero tasks give null, one gives it bare, and two or more are wrapped in a ConjoinTask,
        // so a single task is never wrapped.
        IntentTask? task2 = tasks.Count switch { 0 => null, 1 => tasks[0], _ => new IntentTask.ConjoinTask(tasks) };
        // With no task, the force starts as Assert and is refined below: Command beats Write, and
        // Write beats the last-piece reading.
        var force2 = tasks.Count > 0 ? force : SpeechForce.Assert;

        if (task2 is null)
        {
            // A Command or Write piece anywhere suppresses the whole-text fallback, so a prompt
            // like a slash command followed by a question gets no task.
            if (sawCommand) force2 = SpeechForce.Command;
            else if (sawWrite) force2 = SpeechForce.Write;
            else
            {
                // Last-resort read of the whole repaired text, with the force
                // of the LAST piece -- when there is a single piece, or the
                // final piece reads as a question (Ask/Meta or a `?` terminator).
                var last = pieces[^1];
                var lastWords = language.SplitWords(language.TrimSentenceTerminators(last.Trim()));
                force2 = DetectForce(language, last, lastWords, ctx.Vocab);
                if (pieces.Count == 1
                    || force2 is SpeechForce.Ask or SpeechForce.Meta
                    || last.TrimEnd().EndsWith('?'))
                {
                    // The fallback composes over the whole repaired text, not one piece, so it can
                    // find a task that spans a sentence boundary. It only runs when no piece
                    // produced a task.
                    task2 = IntentGeometry.ComposeTask(language, known, repaired);
                    if (task2 is not null && force2 == SpeechForce.Assert) force2 = SpeechForce.Ask;
                }
            }
        }

        var needs = DeriveNeeds(task2);
        return new IntentIr(force2, text, repaired, content, task2, needs, repairs);
    }

    /// <summary>
    /// Entry without stores: forwards to the context overload with only
    /// <paramref name="language"/> set and <paramref name="isKnownWord"/> as
    /// the known-word test.
    /// </summary>
    public static IntentIr Build(
        ILanguage language, Func<string, bool> isKnownWord, string text)
    {
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(isKnownWord);
        ArgumentNullException.ThrowIfNull(text);
        return Build(new Context(language, null, null, null, null), text, isKnownWord);
    }

    /// <summary>
    /// SA-S18-Z8.1: a `who/what`-lead INTERROGATIVE piece has a TOPIC.  Peel
    /// the lead + any copular/determiner filler; what remains is the topic span.
    /// Returns null if the lead is not a person/identity interrogative or
    /// nothing remains.
    /// </summary>
    internal static string? TryWhoWhatTopic(ILanguage lang, string piece, IReadOnlyList<string> words)
    {
        // Three words are needed at minimum: a lead, at least one filler or topic word, and a
        // topic. "who is X" is the shortest form.
        if (words.Count < 3) return null;
        var folded = words;
        var lead = folded[0].ToLowerInvariant().TrimEnd('?', '!', '.');
        if (!lang.IsPersonInterrogative(lead) && !lang.IsIdentityInterrogative(lead)) return null;
        var i = 1;
        while (i < folded.Count)
        {
            var focusWord = folded[i].ToLowerInvariant().TrimEnd('?', '!', '.');
            if (!lang.IsCopulaForm(focusWord) && !lang.IsPolarYesNoAux(focusWord)
                && focusWord != "a" && focusWord != "an" && focusWord != "the") break;
            i++;
        }
        // If the whole tail is filler, there is no topic, as in "who is the".
        if (i >= folded.Count) return null;
        var topic = new List<string>();
        for (; i < folded.Count; i++)
        {
            // The topic words keep their case, and only trailing punctuation is trimmed. Each word
            // also drops a trailing comma.
            var w = folded[i].TrimEnd('?', '!', '.', ',');
            if (w.Length > 0) topic.Add(w);
        }
        if (topic.Count == 0) return null;
        var topicCsv = string.Join(' ', topic).Trim();
        return topicCsv.Length == 0 ? null : topicCsv;
    }

    /// <summary>Sentence pieces of the repaired surface text; the whole
    /// text when there is no boundary (a fragment).</summary>
    internal static IReadOnlyList<string> SentencePieces(ILanguage lang, string text)
    {
        var repaired = text.Trim();
        if (repaired.Length == 0) return Array.Empty<string>();
        var parts = lang.SplitSentences(repaired);
        // If the splitter returns nothing, the whole trimmed text counts as one fragment piece.
        if (parts.Count == 0) return new[] { repaired };
        var pieces = new List<string>(parts.Count);
        foreach (var p in parts)
        {
            var t = p.Trim();
            if (t.Length > 0) pieces.Add(t);
        }
        // If every part is whitespace, the method falls back to the whole text, so non-empty input
        // always gives at least one piece.
        return pieces.Count == 0 ? new[] { repaired } : pieces;
    }

    /// <summary>
    /// Pragmatic FORCE of one sentence piece.  A leading <c>/</c> is a
    /// command; an unambiguous write lead is a write; interrogative, polar
    /// and modal leads (or a <c>?</c>) ask.  With a vocab, a piece led by a
    /// verb (or a modal) reads as Do.
    /// </summary>
    internal static SpeechForce DetectForce(ILanguage lang, string working, IReadOnlyList<string> words, Vocab? vocab)
    {
        var w = working.Trim();
        if (w.Length == 0) return SpeechForce.Assert;
        // Checks run in a fixed order: the slash command, then the write lead, then question cues,
        // then the vocab verb test. Reordering them changes which force wins.
        if (w.StartsWith('/')) return SpeechForce.Command;
        if (lang.IsUnambiguousWriteLead(w)) return SpeechForce.Write;
        if (words.Count == 0) return SpeechForce.Assert;
        var firstWord = words[0].ToLowerInvariant().TrimEnd('?', '!', '.');
        // SA-S18-Z8.1 (c) META-question: an interrogative lead with a `you`
        // within the next three words asks about the operator itself.
        if (lang.IsInterrogativePron(firstWord) && words.Count >= 3)
        {
            for (var j = 1; j < Math.Min(words.Count, 4); j++)
            {
                if (string.Equals(words[j].ToLowerInvariant().TrimEnd('?', '!', '.'), "you", StringComparison.Ordinal))
                    return SpeechForce.Meta;
            }
        }
        if (w.EndsWith('?')) return SpeechForce.Ask;
        if (lang.IsInterrogativePron(firstWord)) return SpeechForce.Ask;
        // A lone auxiliary or modal, with only one word, does not count as a question.
        if (lang.IsPolarYesNoAux(firstWord) && words.Count >= 2) return SpeechForce.Ask;
        if (lang.IsModalAux(firstWord) && words.Count >= 2) return SpeechForce.Ask;
        if (vocab is not null && words.Count > 0)
        {
            if (vocab.TryGetId(firstWord, out var id))
            {
                var opClass = vocab.Class(id);
                if (opClass == OpClass.Verb) return SpeechForce.Do;
                if (opClass == OpClass.Aux && lang.IsModalAux(firstWord)) return SpeechForce.Do;
            }
            else if (lang.IsModalAux(firstWord))
            {
                return SpeechForce.Do;
            }
        }
        return SpeechForce.Assert;
    }

    /// <summary>Relation triples -> content propositions; an unfilled slot
    /// is an OPEN one, a question's missing object included.</summary>
    internal static IReadOnlyList<ContentProp> MapContent(IReadOnlyList<Triple> triples, SpeechForce force)
    {
        if (triples.Count == 0) return Array.Empty<ContentProp>();
        var content = new List<ContentProp>(triples.Count);
        foreach (var tr in triples)
        {
            var args = new List<ContentArg>(2);
            // A blank subject becomes an open "subject" slot. The raw surface is still passed to
            // the ContentProp below.
            if (string.IsNullOrWhiteSpace(tr.Subject.Surface)) args.Add(new ContentArg.Open("subject"));
            else args.Add(new ContentArg.Filled(tr.Subject.Surface));
            if (tr.Object is null || string.IsNullOrWhiteSpace(tr.Object.Surface))
            {
                // A missing object becomes an open slot only for Ask or Meta. In a statement the
                // object is simply left out, so args may hold just one entry.
                if (force == SpeechForce.Ask || force == SpeechForce.Meta)
                    args.Add(new ContentArg.Open("object"));
            }
            else args.Add(new ContentArg.Filled(tr.Object.Surface));
            // With no surface verb, the relation name in lower case stands in as the predicate.
            var rel = string.IsNullOrWhiteSpace(tr.Verb) ? tr.Relation.ToString().ToLowerInvariant() : tr.Verb;
            content.Add(new ContentProp(tr.Subject.Surface, rel, tr.Object?.Surface, args, tr.Relation));
        }
        return content;
    }

    /// <summary>The needs a typed task leaves unmet (SA-S18-N01 §A.3): each
    /// task names what it requires; a conjoined task needs what each of its
    /// parts needs.</summary>
    internal static IReadOnlyList<IntentNeed> DeriveNeeds(IntentTask? task)
    {
        if (task is null) return Array.Empty<IntentNeed>();
        if (task is IntentTask.ConjoinTask conj)
        {
            var multi = new List<IntentNeed>();
            // Each part's needs are concatenated in part order. Duplicates across parts are kept.
            foreach (var part in conj.Parts) multi.AddRange(DeriveNeeds(part));
            return multi;
        }
        return task switch
        {
            IntentTask.DescribeTask d => d.Subject.Length > 0 ? new[] { new IntentNeed("subject", d.Subject), new IntentNeed("facts", d.Subject) } : Array.Empty<IntentNeed>(),
            IntentTask.HoldsTask h => new[] { new IntentNeed("subject", h.Subject), new IntentNeed("property", h.Property) },
            IntentTask.CountTask c => new[] { new IntentNeed("count", c.Set.Describe()) },
            IntentTask.NameTask n => new[] { new IntentNeed("members", n.Set.Describe()) },
            IntentTask.ProjectTask p => new[] { new IntentNeed("anchor", p.Anchor), new IntentNeed("selector", p.Selector) },
            IntentTask.CompareTask x => new[] { new IntentNeed("subject-a", x.SubjectA), new IntentNeed("subject-b", x.SubjectB) },
            IntentTask.DifferenceTask df => new[] { new IntentNeed("subject-a", df.SubjectA), new IntentNeed("subject-b", df.SubjectB) },
            IntentTask.ResidualTask r => new[] { new IntentNeed("plan", r.Plan.Describe()) },
            _ => Array.Empty<IntentNeed>(),
        };
    }

    /// <summary>The language and the optional stores a read consults.</summary>
    public sealed record Context(
        ILanguage Language,
        Vocab? Vocab = null,
        CompoundStore? Compounds = null,
        EntityStore? Entities = null,
        INgramOracle? NgramOracle = null);
}
