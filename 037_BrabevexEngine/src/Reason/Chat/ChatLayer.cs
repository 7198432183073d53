using System;
using Brabevex.Engine.Decode;
using Brabevex.Engine.Reason.Pipeline;
using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.Reason.Chat;

/// <summary>
/// The conversation layer on top of <see cref="ReasonPipeline"/>: the seam the
/// console and the tool host share, so neither re-implements this flow.
///
/// Per turn it is exactly the chat loop the console ran inline before this seam
/// was extracted: log the user turn and absorb its self-describing statements
/// (<see cref="ChatIntake"/>), ask the identity responder when the audience is
/// forUser, then reason and record the response/citations/inferences on the turn
/// the pipeline just logged; then, for a forUser answer, have
/// <see cref="Concepts.ConceptAnnotator"/> tag its substance warranting words
/// against the turn's resolved subject (concepts at read time, never persisted).
/// Every stage is traced on <c>tracer</c> (DESIGN.md §9.3).
///
/// The console keeps its console-only wrapping of the returned answer (the
/// dictionary-gloss read-time annotation for raw-token output); the tool host
/// returns the text as-is.
/// </summary>
public static class ChatLayer
{
    /// <summary>
    /// Process one chat turn end to end and return the answer as it should be
    /// displayed, or <c>""</c> on a decline.
    /// </summary>
    public static string ProcessTurn(ReasonPipeline.Context ctx, Session session, string prompt,
        ComposerKnobs knobs, Tracer tracer)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(knobs);
        ArgumentNullException.ThrowIfNull(tracer);

        // The preview is taken before intake so the trace opens even if a later stage throws; only
        // the redacted form reaches the tracer.
        tracer.BeginTurn(RedactPreview(prompt));
        // Snapshot of the turn count: a later count above this proves a turn was logged during
        // this call, so the last turn is this one and not an earlier turn's.
        int turnsBefore = session.Turns.Count;

        // 1) Conversational intake: absorb self-describing statements before
        //    the turn is reasoned (DESIGN.md §17.3.8).
        tracer.StageEnter("intake", null, "Reading your message…");
        ChatIntake.IntakeMessage(ctx.AsChatIntakeContext(), session, prompt);
        tracer.StageHit("intake");

        // 2) Identity channel: a script, not retrieval or generation.
        if (ctx.Audience == ReasonAudience.User)
        {
            string? identityAnswer = IdentityResponder.TryAnswer(prompt);
            if (identityAnswer is not null)
            {
                tracer.StageHit("identity", null, "Answering from identity…");
                // Intake may not log a turn; without this guard the identity reply would overwrite
                // the previous turn's response.
                if (session.Turns.Count > turnsBefore)
                {
                    var logged = session.Turns;
                    logged[logged.Count - 1].Response = identityAnswer;
                }
                tracer.EndTurn(true, "identity");
                return identityAnswer;
            }
        }

        // 3) Reason. The pipeline logs the user turn, composes, and records the
        //    raw answer + provenance on that turn.
        tracer.StageEnter("reason", null, "Working through the question…");
        // Citation markup is stripped before anything is stored, so the turn holds the plain text
        // and the sources separately.
        var (text, trailerCitations) = CitationExtractor.Split(
            ReasonPipeline.ReasonAbout(ctx, session, prompt, knobs, tracer));
        // Same guard as the identity path: with no new turn, writing to the last one would rewrite
        // an older answer.
        if (session.Turns.Count > turnsBefore)
        {
            var turns = session.Turns;
            var turn = turns[turns.Count - 1];
            turn.Response = text;
            turn.Citations = trailerCitations;
            turn.Inferences = session.LastInferences;
            // Stamped by WhyHandler when this turn was a why — the conversation log
            // owns why-answers, not a bubble overlay.
            // Cleared after taking it so a later turn can't inherit it.
            var why = session.LastBrainstorm;
            // Cleared after copying so the next turn's check sees null unless it stamps its own.
            if (why is not null) { turn.Brainstorm = why; session.LastBrainstorm = null; }

            // Read-time concept annotation, only for the user-facing answer: mark
            // which of its words warrant a gloss and, for those grounded in the
            // substrate, whose anchor the turn's resolved subject owns.
            if (ctx.Audience == ReasonAudience.User && !string.IsNullOrWhiteSpace(text))
                turn.Concepts = Concepts.ConceptAnnotator.Annotate(
                    ctx.Language, text, session.LastResolvedSubject);
        }

        // Whitespace-only output counts as a decline, matching the empty-string contract of this
        // method.
        bool answered = !string.IsNullOrWhiteSpace(text);
        if (answered)
            tracer.StageHit("reason", $"{text.Length} chars");
        else
            tracer.StageMiss("reason", "all stages declined");

        // Called on both paths so every BeginTurn is paired with one EndTurn.
        tracer.EndTurn(answered);
        return text;
    }

    /// <summary>
    /// A privacy-redacted preview of the user's input: trimmed and capped, and
    /// fully redacted when it looks like it carries a secret. The tracer is a
    /// local diagnostic surface, but a prompt that is clearly a credential never
    /// belongs in it.
    /// </summary>
    private static string RedactPreview(string prompt)
    {
        string text = prompt.Trim();
        // Capped before the secret check, so a marker beyond the 80th character is not seen; a
        // 100-char prompt becomes 80 chars plus the ellipsis.
        if (text.Length > 80) text = text[..80] + "…";
        // Any of these markers replaces the whole preview, not just the matching part.
        if (text.Contains("password", StringComparison.OrdinalIgnoreCase)
            || text.Contains("token=", StringComparison.OrdinalIgnoreCase)
            || text.Contains("bearer ", StringComparison.OrdinalIgnoreCase))
            return "(redacted)";
        return text;
    }
}
