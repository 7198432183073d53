using Brabevex.Engine.Compose.Bank;
using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Language;
using Brabevex.Engine.Compare;
using Brabevex.Engine.Reason.WorkingMemory;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tracing;
using Brabevex.Engine.Vocab;
using GrammarTriples = Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Reason.Pipeline;

public static class WhenStage
{
    public sealed record Context(
        Vocab.Vocab Vocab,
        CompoundStore Compounds,
        EntityStore Entities,
        ArticleStore Articles,
        GrammarTriples.Store GrammarTriples,
        NgramOracle NgramOracle,
        ILanguage Language,
        Brabevex.Engine.Compose.Paragraph.CausalPassageComposer.IArticleRawSentences? RawSentences = null)
    {
        internal LocationStage.Context AsLocationContext() =>
            new(Vocab, Compounds, Entities, Articles, GrammarTriples, NgramOracle, Language);
    }

    public sealed record WhenQuery(string Subject, string Aux, string Verb);

    public static string? Try(Context ctx, string prompt, Tracer tracer)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(tracer);

        WhenQuery? query = ParseWhenQuery(prompt, ctx.Language);
        if (query is null) return null;

        tracer.Record(TraceKind.Pipeline, $"stage 2a-when: parsed subject='{query.Subject}' verb='{query.Verb}'");

        List<string> subjKeys = ReasonerKeys.SubjectCandidateKeys(query.Subject, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.NgramOracle);
        List<string> verbForms = VerbForms(query.Verb, ctx);

        bool relationPresent = false;
        foreach (string subjKey in subjKeys)
        {
            foreach (string verbForm in verbForms)
            {
                IReadOnlyList<GrammarTriples.Record> rawHits = GrammarReasoner.QueryAction(
                    ctx.GrammarTriples, ctx.Vocab, ctx.Language, subjKey, verbForm, objKey: null);
                // Competing senses of the same surface are filtered out so a date from an
                // unrelated entity sharing the name is not cited.
                IReadOnlyList<GrammarTriples.Record> hits = ReasonerKeys.ExcludeCompetingSenses(rawHits.ToList(), query.Subject, ctx.Compounds, ctx.Articles);

                foreach (GrammarTriples.Record rec in hits)
                {
                    // Set before the date check: a record for this subject and verb without any
                    // date still means the relation exists, which turns a miss into an honest
                    // decline instead of null.
                    relationPresent = true;
                    string? datePhrase = ExtractDatePhrase(rec.ModifiersJoined, ctx.Language);
                    if (datePhrase is null) continue;

                    tracer.Record(TraceKind.Pipeline, $"stage 2a-when hit");
                    return FormatAnswer(ctx, query, rec, datePhrase);
                }
            }
        }

        // Typed When records: "Brabevex launched on 1 January 2024" ingests as a When record
        // (date piece in Object) not an action modifier — the action-arm above never sees it.
        foreach (string subjKey in subjKeys)
        {
            List<GrammarTriples.Record> typedHits = new();
            // Both key lookup and surface lookup are merged; a record found by both appears twice,
            // which is harmless because the first accepted one returns.
            typedHits.AddRange(ctx.GrammarTriples.Query(subjKey, verbFilter: null));
            typedHits.AddRange(ctx.GrammarTriples.QueryBySurface(subjKey, verbFilter: null));
            IReadOnlyList<GrammarTriples.Record> typedFiltered = ReasonerKeys.ExcludeCompetingSenses(
                typedHits.Where(r => r.Relation == TripleRelation.When).ToList(), query.Subject, ctx.Compounds, ctx.Articles);
            foreach (GrammarTriples.Record rec in typedFiltered)
            {
                string? obj = rec.Obj?.Surface;
                if (obj is null || obj.Length == 0) continue;
                if (!PieceHasDate(obj, ctx.Language)) continue;
                // Caller's verb (or its lemma/inflection) must also appear — otherwise the
                // composer answers a question about a different event on the same subject
                // ("Brabevex launched in January 2024" answering "when was Brabevex founded?").
                // Two carriers satisfy: (1) the record's cue modifiers - registered relative-date
                // phrases store the verb/holiday there, (2) the source sentence's surface -
                // "celebrated on December 25 … The winter holiday" keeps the verb pre-relativisation.
                if (!RecordCueHasVerb(rec, verbForms) && !SourceSentenceHasVerb(ctx, rec, verbForms)) continue;
                relationPresent = true;
                tracer.Record(TraceKind.Pipeline, "stage 2a-when typed-When hit");
                return FormatAnswer(ctx, query, rec, obj);
            }
        }

        // Declining only when the subject is known keeps unknown subjects returning null, so later
        // stages can still try the prompt.
        if (relationPresent || SubjectKnown(ctx, subjKeys, query.Subject))
        {
            tracer.Record(TraceKind.Pipeline, "stage 2a-when: known subject, no date → honest decline");
            return DeclineHonestly(ctx, query);
        }
        return null;
    }

    public static string? SubjectSurfaceFromPrompt(ILanguage language, string prompt)
    {
        WhenQuery? q = ParseWhenQuery(prompt, language);
        return q?.Subject;
    }

    public static WhenQuery? ParseWhenQuery(string prompt, ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(language);

        // Lowercasing here means every later comparison, including the "when" check and the "did"
        // test in VerbPhrase, sees lowercase tokens.
        string trimmed = language.TrimSentenceTerminators(prompt.Trim()).Trim().ToLowerInvariant();
        string[] tokens = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // "when did brabevex launch" — minimum 4 tokens (when + aux + subject + verb)
        if (tokens.Length < 4) return null;
        if (tokens[0] != "when") return null;
        if (!language.IsPolarYesNoAux(tokens[1])) return null;

        string aux = tokens[1];
        string verb = tokens[^1];
        // The subject is everything between the aux and the last token, so a multi-word subject
        // works but a trailing particle or object ("when did brabevex take off") becomes the verb.
        // Example: "when did the brabevex project launch" gives aux "did", subject "the brabevex
        // project", verb "launch".
        string subject = string.Join(' ', tokens, 2, tokens.Length - 3);
        if (subject.Length == 0 || verb.Length == 0) return null;

        return new WhenQuery(subject, aux, verb);
    }

    private static List<string> VerbForms(string verbSurface, Context ctx)
    {
        // The surface form comes first so an exact match is tried before its lemma and infinitive;
        // duplicates are skipped, so the list has one to three entries.
        List<string> forms = new() { verbSurface };

        if (ctx.Vocab.TryGetId(verbSurface, out uint verbId))
        {
            string verbLemma = ctx.Vocab.Lemma(verbId);
            if (verbLemma.Length > 0 && !forms.Contains(verbLemma))
                forms.Add(verbLemma);
        }

        // The callback lets the language choose only infinitives the vocabulary knows.
        string? infinitive = ctx.Language.LemmatizeVerb(verbSurface, s => ctx.Vocab.TryGetId(s, out _));
        if (infinitive is not null && infinitive.Length > 0 && !forms.Contains(infinitive))
            forms.Add(infinitive);

        return forms;
    }

    // Cue-side acceptance: registered relative-date phrases carry the verb/holiday in the
    // record's modifiers ("winter holiday celebrated on December 25"), so where "December 25"
    // is excluded as a date piece and acts as the object, the verb lives here.
    private static bool RecordCueHasVerb(GrammarTriples.Record rec, IReadOnlyList<string> verbForms)
    {
        string mods = rec.ModifiersJoined;
        if (mods.Length == 0) return false;
        foreach (string form in verbForms)
        {
            // Substring matching means a short form can match inside a longer word, for example
            // "found" inside "founded".
            if (form.Length > 0 && mods.Contains(form, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    // Source-sentence acceptance: relativisation rewrites cues into piece objects, so
    // "December 25" is the by-the-time object of every celebrated-on record regardless of
    // trigger discrimination - the caller's verb lives on in the raw sentence being resolved.
    private static bool SourceSentenceHasVerb(Context ctx, GrammarTriples.Record rec, IReadOnlyList<string> verbForms)
    {
        if (ctx.RawSentences is null) return false;
        Brabevex.Engine.Substrate.Article? art = ctx.Articles.Get(rec.ArticleId);
        if (art is null) return false;
        IReadOnlyList<string>? sentences = ctx.RawSentences.GetRawSentences(art);
        // The index is a uint, so the count is cast to uint to compare without a signed/unsigned
        // mismatch; an index past the stored sentences rejects the record rather than throwing.
        if (sentences is null || rec.SentenceIdx >= (uint)sentences.Count) return false;
        // The cast back to int is valid because the index was just checked to be below the count.
        string sentence = sentences[(int)rec.SentenceIdx].ToLowerInvariant();
        foreach (string form in verbForms)
        {
            // The sentence is lowercased but the verb forms are not, so a form carrying capitals
            // never matches here.
            if (form.Length > 0 && sentence.Contains(form))
                return true;
        }
        return false;
    }

    private static bool SubjectKnown(Context ctx, IReadOnlyList<string> subjKeys, string subject)
    {
        foreach (string key in subjKeys)
        {
            // Any record at all for a candidate key makes the subject known, whatever its verb or
            // relation.
            if (ctx.GrammarTriples.QueryCount(key, verbFilter: null) > 0)
                return true;
        }
        // The raw subject surface is a fallback for subjects that no candidate key covers.
        return ctx.GrammarTriples.QueryBySurface(subject.ToLowerInvariant(), verbFilter: null).Count > 0;
    }

    public static string? ExtractDatePhrase(string modifiersJoined, ILanguage language)
    {
        // An empty string yields null rather than an empty phrase, so callers treat it as "no
        // date".
        if (modifiersJoined.Length == 0) return null;
        // Return the first modifier piece that looks like a date.
        foreach (string piece in modifiersJoined.Split('|'))
        {
            string trimmed = piece.Trim();
            if (trimmed.Length == 0) continue;
            if (PieceHasDate(trimmed, language))
                return trimmed;
        }
        return null;
    }

    private static bool PieceHasDate(string piece, ILanguage language)
    {
        foreach (string word in piece.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Punctuation is dropped before matching, so "January," and "(1999)" still match a
            // month or year.
            string w = new string(word.Where(char.IsLetterOrDigit).ToArray());
            if (w.Length == 0) continue;
            // 3- or 4-digit year
            if (w.Length is 3 or 4 && w.All(char.IsDigit)) return true;
            foreach (string m in language.MonthNamesFull)
            {
                if (m.Equals(w, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        return false;
    }

    private static string FormatAnswer(Context ctx, WhenQuery query, GrammarTriples.Record rec, string datePhrase)
    {
        string subjectSurface = BankRender.DisplayPhrase(query.Subject, ctx.Vocab);
        string citation = LocationStage.ActionCitation(ctx.AsLocationContext(), rec);
        string verbPhrase = VerbPhrase(ctx, query);

        // "Brabevex founded on 1 January 2024."
        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "{0} {1} {2}<sup title=\"{3}\">[1]</sup>.",
            System.Net.WebUtility.HtmlEncode(subjectSurface),
            System.Net.WebUtility.HtmlEncode(verbPhrase),
            System.Net.WebUtility.HtmlEncode(datePhrase),
            ParagraphHelpers.HtmlAttrEscape(citation));
    }

    private static string DeclineHonestly(Context ctx, WhenQuery query)
    {
        string subjectSurface = BankRender.DisplayPhrase(query.Subject, ctx.Vocab);
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "I don't have a record of when {0} {1}.",
            System.Net.WebUtility.HtmlEncode(subjectSurface),
            System.Net.WebUtility.HtmlEncode(VerbPhrase(ctx, query)));
    }

    private static string VerbPhrase(Context ctx, WhenQuery query)
    {
        // "did" moves the tense onto the verb ("did brabevex launch" gives the past form of
        // "launch"); any other aux is kept as asked ("was brabevex founded" stays "was founded").
        return query.Aux == "did" ? ctx.Language.PastTense(query.Verb) : query.Aux + " " + query.Verb;
    }
}
