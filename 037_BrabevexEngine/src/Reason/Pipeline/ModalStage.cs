using GrammarTriples = Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Reason.Pipeline;

using System;
using System.Collections.Generic;
using Brabevex.Engine.Compare;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Tracing;
using Brabevex.Engine.Vocab;

/// <summary>Modal/deontic Stage: "may a butler carry swords?" /
/// "should a guardian ward the gate?" — answered as a LABELED modal/norm reading with
/// provenance, BEFORE the factual QA. Returns null when the prompt isn't a modal question
/// or the modal reasoner has no answer. Setting `BRABEVEX_MODAL_OFF` disables the stage.</summary>
public static class ModalStage
{
    /// <summary>
    /// Any value, even empty, disables the stage; only an unset variable enables it.
    /// </summary>
    public static bool Enabled => Environment.GetEnvironmentVariable("BRABEVEX_MODAL_OFF") == null;

    private readonly record struct Query(
        bool Deontic, string Subject, string Predicate, Language.ModalForce Asked);
    /// <param name="prompt">raw prompt; returns null unless it parses as a modal/deontic WH-question.</param>
    public static string? Try(Context ctx, string prompt, Tracer tracer)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(tracer);
        Query? q = Parse(ctx.Language, prompt); if (q == null) return null;
        ModalDeonticReasoner.Context rc = new(ctx.GrammarTriples, ctx.Vocab, ctx.Language);

        if (q.Value.Deontic)
        {
            var answer = ModalDeonticReasoner.AnswerDeontic(rc, q.Value.Predicate);
            tracer.RecordInference(ModalDeonticReasoner.ToInference(answer));
            return answer.Text;
        }
        var keys = ReasonerKeys.CandidateKeys(q.Value.Subject, ctx.Vocab, ctx.Compounds,
            ctx.Entities, ctx.Articles, ctx.NgramOracle);
        var ans = ModalDeonticReasoner.AnswerModal(
            rc, q.Value.Subject, keys, q.Value.Predicate, q.Value.Asked);
        // A null modal answer records no inference, so the prompt falls back to factual answering;
        // deontic answers are always recorded.
        if (ans == null) return null;
        tracer.RecordInference(ModalDeonticReasoner.ToInference(ans.Value));
        return ans.Value.Text;
    }

    /// <summary>Surface subject phrase a modal/deontic question would bind.
    /// null for factual/non-modal prompts.</summary>
    public static string? SubjectSurfaceFromPrompt(ILanguage language, string prompt)
    {
        Query? q = Parse(language, prompt);
        return q?.Subject;
    }

    public sealed record Context(Vocab Vocab, CompoundStore Compounds, EntityStore Entities,
        ArticleStore Articles, GrammarTriples.Store GrammarTriples, NgramOracle? NgramOracle,
        ILanguage Language);

    /// <summary>Prefix `modal subject? predicate-words…` **or** trailing `it|that evaluative
    /// to-VP…` (“is that good to eat?”). The trailing shape is tried first. Null unless a
    /// recognized modal/polar aux leads, or the trailing evaluative shape matches.</summary>
    private static Query? Parse(ILanguage language, string prompt)
    {
        var words = language.TrimSentenceTerminators(prompt.Trim()).Trim().ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Anything shorter than aux, subject and predicate cannot form either shape.
        if (words.Length < 3) return null;
        Query? evaluative = TryParseEvaluativeDeontic(language, words);
        if (evaluative != null) return evaluative;

        string m0 = words[0];          // modal or polar-yes/no aux fronting the question
        if (!language.IsPolarYesNoAux(m0) && !language.IsModalAux(m0)) return null;
        int i = 1;
        // A determiner is skipped only when a word follows it; otherwise the determiner itself
        // becomes the subject.
        if (language.Classify(words[i]) == OpClass.Det && i + 1 < words.Length) i++;
        string subject = words[i];
        string[] rest = words[(i + 1)..];
        // The subject is always the single word after the aux or determiner; multi-word subjects
        // spill into the predicate.
        if (subject.Length == 0 || rest.Length == 0) return null;
        // Deontic subjects take this branch only when the fronting aux has deontic force;
        // otherwise they fall through to the modal reading.
        if (language.IsDeonticSubject(subject) && language.DeonticForceOf(m0) != DeonticForce.None)
        {
            // A leading "to" is stripped only when words follow it, so "should a guard to" keeps
            // "to" as the predicate rather than leaving it empty.
            string[] core = rest[0] == "to" && rest.Length > 1 ? rest[1..] : rest;
            return new Query(true, subject, string.Join(' ', core), ModalForce.None);
        }

        ModalForce asked = language.ModalForceOf(m0);          // the asked modal's force
        var pred = new List<string>();
        foreach (string w in rest)
        {
            if (w is "be" or "been") continue;                 // morphology "may be" — dropped
            var f = language.ModalForceOf(w);
            // Only the first modal word found fills an empty asked force; later modal words are
            // still dropped from the predicate but never override it.
            if (f != ModalForce.None) { if (asked == ModalForce.None) asked = f; }
            else pred.Add(w);
        }
        // A question with no modal force anywhere, or one whose remaining words were all "be",
        // "been" or modal words, is not treated as modal.
        if (asked == ModalForce.None || pred.Count == 0) return null;
        return new Query(false, subject, string.Join(' ', pred), asked);
    }

    /// <summary>Trailing-evaluative shape FIRST (“is that good to eat?”). Two WH-free forms:
    /// pronoun `it|that` + evaluative/deontic adjective + `to core…`, or
    /// `word… deontic-marker`. Both produce ModalForce.None + Deontic=true.</summary>
    private static Query? TryParseEvaluativeDeontic(ILanguage language, string[] words)
    {
        if (words.Length < 4) return null;
        if (!language.IsPolarYesNoAux(words[0])) return null;
        string referent = words[1];
        if ((referent == "it" || referent == "that") &&
            IsEvaluativeOrNormMarker(language, words[2]))
        {
            // Searching from index 3 keeps the pronoun and adjective out of the match; iinf + 1 <
            // length rejects a trailing bare "to".
            int iinf = Array.IndexOf(words, "to", 3);
            if (iinf > 2 && iinf + 1 < words.Length)
            {
                string predicate = string.Join(' ', words[(iinf + 1)..]);
                if (predicate.Length > 0) return new Query(true, "it", predicate, ModalForce.None);
            }
        }
        // The length check always holds after the four-word guard above; the second form excludes
        // "it"/"that" and deontic subjects so they reach the prefix parse.
        if (words.Length >= 3 && IsEvaluativeOrNormMarker(language, words[^1]) &&
            !language.IsDeonticSubject(words[1]) && words[1] != "it" && words[1] != "that")
        {
            // Every word between the aux and the final marker becomes the predicate, e.g. "is
            // eating bread good" gives "eating bread".
            string predicate = string.Join(' ', words[1..^1]);
            if (predicate.Length > 0) return new Query(true, "it", predicate, ModalForce.None);
        }
        return null;
    }

    private static bool IsEvaluativeOrNormMarker(ILanguage language, string word) =>
        language.DeonticForceOf(word) != DeonticForce.None ||
        language.IsEvaluativeDeonticPredicate(word);
}
