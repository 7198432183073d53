/*
 * Tries to answer a prompt with the host built-in tools before later stages run. It returns the
 * reply, or null so the caller moves on. Try checks the premise gate first. Next, a word-math
 * situation can claim the prompt, leaving only the puzzle_math and riddle_commons tools able to
 * answer. Otherwise the whole catalog is tried. TryWithPremiseGate builds the situation from the
 * language frontend, lets the caller amend it, then calls Try.
 */
namespace Brabevex.Engine.Reason.Pipeline;

using System;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.Builtins;
using Brabevex.Engine.Reason.Thinking;
using Brabevex.Engine.Tracing;
using Brabevex.Engine.Vocab;

/// <summary>
/// Stage 1.5 in <see cref="Entry.Prompt"/>: deterministic host built-ins — chat-size
/// exact math, µDCT, and structured plans — then yield. FL-HOST-BUILTIN-001.
/// </summary>
public static class ChatBuiltinStage
{
    /// <summary>Stage 1.5 — try before situation analysis. <c>null</c> when nothing matched.</summary>
    public static string? Try(
        string prompt,
        Tracer tracer,
        HostBuiltinCatalog? catalog = null,
        SituationModel? situation = null,
        bool declineWhenBlocked = true)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(tracer);

        // The gate runs before any tool is touched. With declineWhenBlocked the caller gets
        // whatever TryHonestStop returns; without it, null.
        if (PremiseGate.BlocksHostBuiltins(situation))
        {
            tracer.Record(TraceKind.Verify, "stage 1.5 skip (host builtin blocked by premise gate)");
            if (declineWhenBlocked)
            {
                return PremiseGate.TryHonestStop(situation, tracer);
            }

            return null;
        }

        catalog ??= HostBuiltinCatalog.Default;

        // Multi-step word questions own their full prompt. The narrow
        // puzzle/riddle builtins remain the only exceptions.
        if (situation is not null && WordMathConstraintSolver.ShouldOwn(situation))
        {
            // A null situation skips this branch. A plan counts as multi-step only with at least
            // two sub-questions, so a null plan or a single sub-question falls through to the
            // narrow tools.
            ThinkingPlan? plan = WordMathConstraintSolver.TryPlan(situation, tracer);
            if (plan is not null && plan.SubQuestions is { Count: >= 2 })
            {
                tracer.Record(TraceKind.Verify, "stage 1.5 skip (multi-step word-math owns prompt)");
                return null;
            }

            string? narrow = TryNarrowPuzzleOrRiddle(catalog, prompt);
            if (narrow is not null)
            {
                tracer.Record(TraceKind.Inference, "stage 1.5 hit (narrow puzzle/riddle before word-math)");
                return narrow;
            }

            // Once ShouldOwn is true this branch always returns, so the general catalog is never
            // consulted for such prompts.
            tracer.Record(TraceKind.Verify, "stage 1.5 skip (word-math-constraint owns prompt)");
            return null;
        }

        string? answer = catalog.TryInvoke(prompt);
        if (answer is null)
        {
            return null;
        }

        tracer.Record(TraceKind.Inference, "stage 1.5 hit (host builtin)");
        return answer;
    }

    /// <summary>Stage A + 1.5 with a live premise gate from raw language signals.</summary>
    public static string? TryWithPremiseGate(
        ILanguage language,
        string prompt,
        Tracer tracer,
        HostBuiltinCatalog? catalog = null,
        Action<SituationModel>? amendSituation = null,
        bool declineWhenBlocked = true,
        Vocab? vocab = null,
        IKindEvidence? kindEvidence = null)
    {
        ArgumentNullException.ThrowIfNull(language);

        // Assessment runs before amendSituation, so the callback can adjust the model before Try
        // reads it.
        SituationModel situation = PremiseGate.Assess(language, prompt, vocab, kindEvidence);
        amendSituation?.Invoke(situation);
        return Try(prompt, tracer, catalog, situation, declineWhenBlocked);
    }

    internal static string? TryNarrowPuzzleOrRiddle(HostBuiltinCatalog catalog, string prompt)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(prompt);

        // Tools are tried in catalog order, and every tool not named puzzle_math or riddle_commons
        // is skipped. The first named tool whose TryMatch succeeds supplies the answer.
        foreach (IHostBuiltinTool tool in catalog.Tools)
        {
            if (tool.Name is not ("puzzle_math" or "riddle_commons"))
            {
                continue;
            }

            if (tool.TryMatch(prompt, out BuiltinMatch match))
            {
                return tool.Invoke(match);
            }
        }

        // Null when neither named tool is present or matches.
        return null;
    }
}
