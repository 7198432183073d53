using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brabevex.Engine.Compose;
using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Research;
using Brabevex.Engine.Grammar.Induction;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.IntentIr;
using Brabevex.Engine.Reason.Thinking;
using Brabevex.Engine.Reason.Understanding;
using Brabevex.Engine.Reason.WorkingMemory;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Tracing;
using Brabevex.Engine.Vocab;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Reason.Pipeline;

/// <summary>The recognizer-led read path—extracted from <see cref="ReasoningPipeline"/>'s
/// <c>ReadTurn</c> so it is independently readable and composes with pipeline stages later
/// (state-boundary for C7; admissibility at the stage boundary; SVP). Reads <c>BRABEVEX_RECOGNIZER_OFF</c>
/// on every path (not a cached field)—a live A/B of the recognizer (path correctness).</summary>
public static class RecognizerStage
{
    /// <summary>The live recognizer feature flag (path correctness): <c>BRABEVEX_RECOGNIZER_OFF=1</c>
    /// skips the recognizer-led read path, falling through to the typed-DU / legacy readers. Read on
    /// EVERY A/B (not a cached field)—a startup-frozen flag mislabeled recognizer-off runs. Exposed
    /// for A/B corpus tooling, which imports and calls this facade rather than the internal
    /// pipeline member.
    /// </summary>
    public static bool Enabled => Environment.GetEnvironmentVariable("BRABEVEX_RECOGNIZER_OFF") == null;
    /// <summary>Tries to answer <paramref name="prompt"/> from the recognizer-compiled plan. Returns the
    /// answer prose (the <see cref="InferenceRecord"/> is recorded on the tracer); <c>null</c> on no
    /// plan or no honest prose.
    /// </summary>
    public static string? Try(Pipeline.RecognizerStage.Context ctx, string prompt, Tracer tracer, Session? session = null)
    {
        System.ArgumentNullException.ThrowIfNull(ctx);
        System.ArgumentNullException.ThrowIfNull(prompt);
        System.ArgumentNullException.ThrowIfNull(tracer);

        // C7 — the typed-state pipeline boundary: the prompt becomes an owned IntentIr FIRST; the plan is
        // DERIVED from the record, never re-derived from the raw string. Production path:
        // IntentIrBuilder by default; IntentGeometry when BRABEVEX_USE_LEGACY_COMPILER=1 (explicit fallback).
        IntentIr.IntentIr? intent = null;
        // The plan is null on entry and stays null when the compiler finds no shape; every later
        // branch keys off that null rather than off the chosen compiler.
        QueryPlan? plan = null;
        if (QueryCompiler.UseLegacyCompiler)
        {
            plan = IntentGeometry.ComposePlan(
                ctx.Language,
                w => ctx.Vocab.TryGetId(w, out _),
                prompt);
        }
        else
        {
            // The IR builder gets no entity store here, so entity binding happens later in the
            // evaluator and location stage rather than while the prompt is read.
            intent = IntentIrBuilder.Build(
                new IntentIrBuilder.Context(ctx.Language, ctx.Vocab, ctx.Compounds,
                    Entities: null, NgramOracle: ctx.Oracle),
                prompt,
                w => ctx.Vocab.TryGetId(w, out _));
            // Lowering can yield no plan even for a well-formed IR; the IR itself is still kept,
            // because the plan-null branch below reads its force, task and needs.
            plan = IntentIrLowering.ToQueryPlan(intent);
            if (intent.Repairs.Count > 0)
            {
                tracer.Record(TraceKind.RegionWalk,
                    "intent repairs: "
                    + string.Join(',', intent.Repairs.Select(r => r.Describe())));
            }

            tracer.Record(TraceKind.RegionWalk, "intent: " + intent.Describe());
        }

        // The legacy compiler builds no IR, so the raw prompt stands in as the working text for
        // the cold-research checks and describe ladder.
        var workingText = intent?.WorkingText ?? prompt;
        if (plan is null)
        {
            // Where-research is tried before describe-research because a where-lead must never
            // fall into the describe ladder's predicate-noun subject strip.
            if (WantsWhereColdResearch(ctx, intent, workingText))
            {
                return ResearchWhereLead(ctx, workingText, tracer);
            }

            if (WantsDescribeColdResearch(ctx, intent, workingText))
            {
                return ResearchDescribeLead(ctx, workingText, tracer, intent);
            }

            // Only the first unmet need is recorded as the session intent; it is marked not
            // understood because no plan compiled to answer it.
            if (intent is { Needs: { Count: > 0 } needs })
            {
                var head = needs[0];
                if (session is not null && head.Prose.Length > 0)
                {
                    session.LastUnderstoodIntent = new UnderstoodIntent(
                        intent!.Describe(),
                        head.Prose,
                        head.Prose,
                        SuppressLadder: false);
                }
            }

            return null;
        }

        tracer.Record(TraceKind.RegionWalk, "recognizer plan: " + plan.Describe());

        // Bounded location-ask edge pin: a where-ask answers from the location stage before the
        // modal / gather paths when an AtLoc row reaches the head.
        if (WantsWherePrefer(ctx, plan, prompt))
        {
            // When the location stage finds nothing here, control falls through to the modal,
            // fuzzy and evaluator paths, so a where-ask can still be answered by a rendered plan.
            var locBeforeModal = TryLocationAnswer(ctx, prompt, tracer);
            if (locBeforeModal is not null)
            {
                return locBeforeModal;
            }
        }

        var modalAsk = plan as ModalHoldsPlan;
        if (modalAsk is not null)
        {
            // The stored answer is tried before research; the retry closure re-runs the same modal
            // call once each landed query has rebuilt the stores.
            string? modalQs = TryModalHolds(ctx, modalAsk, tracer)
                ?? ResearchLadderAndRetry(ctx, plan, prompt, () => TryModalHolds(ctx, modalAsk, tracer), tracer);
            if (modalQs is null)
            {
                // No result is passed for the miss, so need classification treats the modal ask as
                // having no partial substance.
                RecordUnderstoodMiss(ctx, session, plan, null, tracer);
            }

            return modalQs;
        }

        var fuzzyAsk = plan as FuzzyHoldsPlan;
        if (fuzzyAsk is not null)
        {
            var f = TryFuzzyHolds(ctx, fuzzyAsk, tracer) ?? ResearchLadderAndRetry(ctx, plan, prompt, () => TryFuzzyHolds(ctx, fuzzyAsk, tracer), tracer);
            if (f is null)
            {
                RecordUnderstoodMiss(ctx, session, plan, null, tracer);
            }

            return f;
        }

        // The evaluator context is built once and reused by the gather loop's stop callback and
        // its re-evaluations, so those all share one view of the stores.
        var evalCtx = new PlanEvaluator.Context(ctx.GrammarTriples, ctx.Vocab, ctx.Language, ctx.FactStrengths, BroadVerbs: ctx.BroadVerbs, Compounds: ctx.Compounds, Windowed: ctx.Windowed, Articles: ctx.Articles, Clock: ctx.Clock, ConstituentGrammar: ctx.ConstituentGrammar, Oracle: ctx.Oracle);
        var result = PlanEvaluator.Evaluate(evalCtx, plan);
        var prose = result is null ? null : Render(ctx, plan, result);

        // Kind-free inductive answering: after stored inheritance, a held property whose
        // held-out attr clears the evidence policy yields a hedged answer carrying the
        // generalization edge. Negated asks stay out of scope.
        if (prose is null && plan is HoldsPlan inductiveAsk && !inductiveAsk.Negated)
        {
            // Induction runs only when stored evaluation rendered nothing, so a stated answer
            // always wins over a generalized one; negated asks are excluded because the
            // generalization only supports the positive claim.
            var induced = TryInductiveHolds(ctx, inductiveAsk, tracer);
            if (induced is not null)
            {
                return induced;
            }
        }

        // C7.5: when nothing rendered, hand the prompt to the compute capabilities—unless
        // the ask is an algebra-owned composition.
        if (prose is null && ctx.ComputeCapabilities is { } caps
            && !AlgebraOwnedAsk.IsComposition(
                ctx.Language,
                w => ctx.Vocab.TryGetId(w, out _),
                prompt))
        {
            // Compute capabilities answer before any research, and algebra-owned compositions are
            // excluded so the evaluator's own arithmetic path is never bypassed by a generated
            // formula.
            var computed = TryComputeCapabilities(caps, prompt, tracer);
            // An empty string counts as no answer, the same as null, so an empty compute result
            // falls through to research.
            if (computed is { Length: > 0 })
            {
                tracer.Record(TraceKind.RegionWalk,
                    "gather toolgen: novel formula answered");
                tracer.RecordInference(new InferenceRecord(
                    ReasoningMode.Experiential,
                    new[] { prompt },
                    new[] { "novel-formula toolgen" },
                    computed,
                    "gather-loop toolgen acquisition (#83); algebra-owned shapes gated out"));
                return computed;
            }
        }

        // Gather-until-answerable: when part of the plan has no stored evidence — an unmet
        // NEED, or the whole answer when nothing composed — hand each unmet need's query LADDER
        // (narrow→broad) to the auto-researcher; after each rung that lands records, re-evaluate and
        // re-examine the unmet set; stop when an answer lands or the ladder is dry.
        var researcher = ctx.AutoResearcher;
        // Research also runs when prose did render but the result is a partial enumeration (or a
        // conjoin holding one), so a hedged count can be upgraded to a stated one.
        if (researcher is not null && (prose is null || (result is not null && WantsStatedUpgrade(result))))
        {
            // unmetAll keeps the original unmet set for building each rung's queries, while unmet
            // is re-derived after each rung only to decide when to stop and what to trace.
            var unmet = PlanNeeds.Unmet(ctx.Language, w => ctx.Vocab.TryGetId(w, out _), plan, result);
            var unmetAll = unmet;
            // The ladder is as deep as the longest need's query list; for example, needs with 3
            // and 1 queries give 3 rungs, and the shorter need stops contributing after rung 0.
            int maxRungs = unmetAll.Count == 0 ? 0 : unmetAll.Max(n => n.Queries.Count);
            // Rung-0 seeding: a comparison's related subjects also seed the first gather.
            var relatedSubjects = (plan is ComparePlan or DifferencePlan)
                ? MultiQueryGatherPlan.RelatedSubjects(plan)
                : Array.Empty<string>();
            // The seen set spans every rung and the related-subject seeds, so a query string is
            // never issued twice within one gather, even when two needs share it.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int rung = 0; rung < maxRungs && unmet.Count > 0; rung++)
            {
                var issue = new List<string>();
                // Each originally unmet need contributes its own rung-K query to the multi-query;
                // a query already issued on an earlier rung is not issued again.
                foreach (var need in unmetAll)
                {
                    // The order-sensitive comparison means queries that differ only in case are
                    // each issued.
                    if (rung < need.Queries.Count && seen.Add(need.Queries[rung]))
                    {
                        issue.Add(need.Queries[rung]);
                    }
                }

                // Rung-0 only: seed with the plan's related subject(s).
                if (rung == 0)
                {
                    foreach (var subject in relatedSubjects)
                    {
                        if (seen.Add(subject))
                        {
                            issue.Add(subject);
                        }
                    }
                }

                // A rung whose queries were all issued earlier is skipped without a call, but it
                // still counts toward maxRungs.
                if (issue.Count == 0)
                {
                    continue;
                }

                tracer.Record(TraceKind.RegionWalk,
                    $"gather rung {rung + 1}/{maxRungs}: unmet {string.Join(" + ", unmet.Select(n => n.Prose))} → multi-query [{string.Join(", ", issue)}]");
                var multi = MultiQueryGatherPlan.FromSubjects(prompt, issue);
                // Bounded early-stop: after landed records, re-evaluate (location-plan aware) so a
                // where-ask stops at AtLoc and a renderable answer is kept as the current one.
                string? whereHit = null;
                // The stop callback runs inside the gather after records land and decides whether
                // the gather stops early; it also writes result, prose and whereHit, which the
                // code after it reads.
                var gatherStep = MultiQueryGatherPlan.Execute(
                    researcher,
                    multi,
                    tracer,
                    isGapAnswerable: () =>
                    {
                        // Both stores are rebuilt before re-evaluation so the newly landed records
                        // are visible to the evaluator and the location stage.
                        ctx.Maintenance?.RebuildEntityStore();
                        ctx.Maintenance?.RebuildNgramOracle();
                        // For a where-ask the callback only accepts a location answer and never a
                        // rendered plan, so the rendered-prose branch below does not mask the
                        // location fact.
                        if (WantsWherePrefer(ctx, plan, prompt))
                        {
                            var locLand = TryLocationAnswer(ctx, prompt, tracer);
                            if (locLand is not null)
                            {
                                whereHit = locLand;
                                return true;
                            }

                            return false;
                        }

                        var landed = PlanEvaluator.Evaluate(evalCtx, plan);
                        if (landed is not null)
                        {
                            var landedProse = Render(ctx, plan, landed);
                            if (landedProse is not null)
                            {
                                result = landed;
                                prose = landedProse;
                                return true;
                            }
                        }

                        // Induction here only signals that the gather may stop; the induced answer
                        // itself is recomputed after the gather returns.
                        return plan is HoldsPlan { Negated: false } earlyHolds
                            && TryInductiveHolds(ctx, earlyHolds, tracer) is not null;
                    });

                if (whereHit is not null)
                {
                    tracer.Record(TraceKind.RegionWalk,
                        $"gather rung {rung + 1}: where-ask → location (answerable-stop)");
                    return whereHit;
                }

                var records = gatherStep.RecordsAdded;
                if (records == 0)
                {
                    // A rung that landed nothing normally moves on to the next rung's broader
                    // queries.
                    tracer.Record(TraceKind.RegionWalk,
                        $"gather rung {rung + 1}: nothing landed — escalating"
                        + (gatherStep.BudgetStopped ? " (budget-stopped)" : string.Empty)
                        + (gatherStep.StopReason == GatherStopReason.AnswerableFactLanded
                            ? " (answerable-stopped)"
                            : string.Empty));
                    // Budget honesty: when the call-count/wall budget stopped the gather, the
                    // remaining rungs cannot land through this cap, so stop escalating and let the
                    // miss path below own the decline.
                    if (gatherStep.BudgetStopped)
                    {
                        break;
                    }

                    continue;
                }

                // Prose and result were already set by the stop callback, so this branch re-checks
                // location and the remaining needs without evaluating again.
                if (gatherStep.StopReason == GatherStopReason.AnswerableFactLanded
                    && prose is not null
                    && result is not null)
                {
                    if (WantsWherePrefer(ctx, plan, prompt))
                    {
                        var locAfter = TryLocationAnswer(ctx, prompt, tracer);
                        if (locAfter is not null)
                        {
                            tracer.Record(TraceKind.RegionWalk,
                                $"gather rung {rung + 1}: where-ask → location (early-stop)");
                            return locAfter;
                        }
                    }

                    // A landed answer with residual unmet needs keeps climbing the ladder; only a
                    // fully met set ends the loop early.
                    unmet = PlanNeeds.Unmet(ctx.Language, w => ctx.Vocab.TryGetId(w, out _), plan, result);
                    tracer.Record(TraceKind.RegionWalk,
                        $"gather rung {rung + 1}: +{records} records q={gatherStep.QueriesIssued} stop={gatherStep.StopReason} → {(unmet.Count == 0 ? "needs met" : "answered; residual unmet")}");
                    if (unmet.Count == 0)
                    {
                        break;
                    }

                    continue;
                }

                // This case is the stop callback having accepted an induction (prose stayed null),
                // so the induced answer is recomputed and returned.
                if (gatherStep.StopReason == GatherStopReason.AnswerableFactLanded
                    && plan is HoldsPlan stopCheck
                    && !stopCheck.Negated)
                {
                    var earlyInduced = TryInductiveHolds(ctx, stopCheck, tracer);
                    if (earlyInduced is not null)
                    {
                        tracer.Record(TraceKind.RegionWalk,
                            $"gather rung {rung + 1}: +{records} records → induced (early-stop)");
                        return earlyInduced;
                    }
                }

                // Records landed, but the gather did not stop on an answerable fact, so the stores
                // are rebuilt here before re-evaluating.
                ctx.Maintenance?.RebuildEntityStore();
                ctx.Maintenance?.RebuildNgramOracle();
                var landedR1 = PlanEvaluator.Evaluate(evalCtx, plan);
                var landedProseR1 = landedR1 is null ? null : Render(ctx, plan, landedR1);
                // A later rung's render replaces an earlier one, so the answer kept is from the
                // most recent evaluation that rendered.
                if (landedProseR1 is not null)
                {
                    result = landedR1; prose = landedProseR1;
                }
                else if (plan is HoldsPlan { Negated: false } holds)
                {
                    // After gathering: induction is the fallback only when no stored answer rendered.
                    var induced = TryInductiveHolds(ctx, holds, tracer);
                    if (induced is not null)
                    {
                        tracer.Record(TraceKind.RegionWalk,
                            $"gather rung {rung + 1}: +{records} records → induced");
                        return induced;
                    }
                }

                // Location-ask re-select: a where-ask surfaces the location fact over the
                // default render, using the same shared location policy as the early stop above.
                if (WantsWherePrefer(ctx, plan, prompt))
                {
                    var locEval = TryLocationAnswer(ctx, prompt, tracer);
                    if (locEval is not null)
                    {
                        tracer.Record(TraceKind.RegionWalk,
                            $"gather rung {rung + 1}: where-ask → location after research");
                        return locEval;
                    }
                }

                // Result can still be null here; the unmet computation then treats the whole plan
                // as unanswered, as it did before the first rung.
                unmet = PlanNeeds.Unmet(ctx.Language, w => ctx.Vocab.TryGetId(w, out _), plan, result);
                tracer.Record(TraceKind.RegionWalk,
                    $"gather rung {rung + 1}: +{records} records q={gatherStep.QueriesIssued} stop={gatherStep.StopReason} → {(unmet.Count == 0 ? "needs met" : landedProseR1 is null ? "needs still unmet" : "answered hedged; needs still unmet")}");
            }
        }

        // Both must be set; a rendered answer without a result is not possible on the shown paths,
        // but the check keeps ToInference from getting a null.
        if (prose is null || result is null)
        {
            RecordUnderstoodMiss(ctx, session, plan, result, tracer);
            return null; // no residual-question fallback—an honest miss (A3/C6)
        }

        // A where-ask prefers the location stage's AtLoc answer over the rendered plan.
        if (WantsWherePrefer(ctx, plan, prompt))
        {
            var loc = TryLocationAnswer(ctx, prompt, tracer);
            if (loc is not null)
            {
                tracer.Record(TraceKind.RegionWalk, "recognizer: where-ask prefers AtLoc");
                return loc;
            }
        }

        // The inference is recorded only on this final path; the early returns above record their
        // own inferences, or none.
        tracer.RecordInference(ToInference(plan, result, prose));
        return prose;
    }

    /// <summary>Where-ask vs. verb cold-ladder research is mutually exclusive: a "Where does …"
    /// must NEVER wander (and must NEVER route to the DescribeLead predicate-noun strip).</summary>
    private static bool WantsWhereColdResearch(Pipeline.RecognizerStage.Context ctx, IntentIr.IntentIr? intent, string prompt)
    {
        // A where-ask that already compiled into a cued-location projection is left to that plan,
        // so the cold where-research is skipped.
        if (intent is not null
            && intent.Force == SpeechForce.Ask
            && intent.Task is IntentTask.ProjectTask { Via: ProjectVia.CuedLocation })
        {
            return false;
        }

        return IntentIrLeads.IsWhereLead(ctx.Language, prompt);
    }

    /// <summary>Who/What definitional asks go to cold research. Declarative write/command forces
    /// are NOT definitional asks and must NOT wander.</summary>
    private static bool WantsDescribeColdResearch(Pipeline.RecognizerStage.Context ctx, IntentIr.IntentIr? intent, string prompt)
    {
        // Write and command forces are rejected before the task check, so a declarative that
        // carries a describe task still never triggers research.
        if (intent is { Force: SpeechForce.Write or SpeechForce.Command })
        {
            return false;
        }

        if (intent?.Task is IntentTask.DescribeTask)
        {
            return true;
        }

        return IntentIrLeads.IsWhoOrWhatLead(ctx.Language, prompt);
    }

    /// <summary>Bounded location-ask gate: a where-lead prompt whose compiled plan is NOT already a
    /// cued-location projection.</summary>
    private static bool WantsWherePrefer(Pipeline.RecognizerStage.Context ctx, QueryPlan plan, string prompt)
    {
        if (!IntentIrLeads.IsWhereLead(ctx.Language, prompt))
        {
            return false;
        }

        // A cued-location projection already answers the location itself, so preferring the
        // location stage would only duplicate it.
        return plan is not ProjectPlan { Via: ProjectVia.CuedLocation };
    }

    /// <summary>Definitional plan-null where-lead: research first, then bind the location again.
    /// Where leads never reach the verb/predicate-noun DescribeLead forks.</summary>
    private static string? ResearchWhereLead(Pipeline.RecognizerStage.Context ctx, string prompt, Tracer tracer)
    {
        // 1) Direct bind attempt on the prompt as-is (subject entity may already be present).
        var direct = TryLocationAnswer(ctx, prompt, tracer);
        if (direct is not null)
        {
            return direct;
        }

        var research = ctx.AutoResearcher;
        if (research is null)
        {
            return null;
        }

        // 2) Research the SUBJECT SURFACE, never the where-appended frame.
        var surface = LocationStage.SubjectSurfaceFromPrompt(ctx.Language, prompt);
        if (string.IsNullOrWhiteSpace(surface))
        {
            return null;
        }

        tracer.Record(TraceKind.RegionWalk, "recognizer: plan-null where-lead → research \"" + surface + "\"");

        // 3) Full span first, then its head word.
        var head = HeadForResearch(surface);
        // A single-word surface makes the head equal the span, and the ignore-case tried set then
        // skips the second query.
        var queries = new[] { surface, head };
        var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var q in queries)
        {
            if (string.IsNullOrWhiteSpace(q) || !tried.Add(q))
            {
                continue;
            }

            // A non-positive count means nothing landed; the stores are not rebuilt and the
            // location bind is not retried.
            if (research.Research(q, prompt, tracer) <= 0)
            {
                continue;
            }

            ctx.Maintenance?.RebuildEntityStore();
            ctx.Maintenance?.RebuildNgramOracle();

            // 4) Bind from LocationStage again (direct bind on the original prompt).
            var landed = TryLocationAnswer(ctx, prompt, tracer);
            if (landed is not null)
            {
                tracer.Record(TraceKind.RegionWalk, "recognizer: plan-null where-lead → location after research");
                return landed;
            }
        }

        return null;
    }

    private static string HeadForResearch(string subject)
    {
        var parts = subject.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The last word is taken as the head, for example "the red planet" gives "planet"; a
        // one-word subject returns unchanged.
        return parts.Length > 1 ? parts[^1] : subject;
    }

    private static string? ResearchDescribeLead(
        Pipeline.RecognizerStage.Context ctx,
        string prompt,
        Tracer tracer,
        IntentIr.IntentIr? intent = null)
    {
        var research = ctx.AutoResearcher;
        if (research is null)
        {
            return null;
        }

        // 1) IR describe subject when present; else the parsed question's subject surface.
        var subject = DescribeSubjectFromIntent(intent) ?? DescribeSubjectFromPrompt(ctx.Language, prompt);
        if (string.IsNullOrWhiteSpace(subject))
        {
            return null;
        }

        tracer.Record(TraceKind.RegionWalk, "recognizer: plan-null who/what-lead → research \"" + subject + "\"");
        var ladderSource = intent?.WorkingText ?? prompt;
        // The candidate ladder is built from the working text when the IR has one, so repairs made
        // by the IR also shape the queries.
        var ladder = ResearchQueryShaper.EntityCandidates(subject, ladderSource);
        if (ladder.Count == 0)
        {
            // A subject the shaper could not expand is still researched once as it stands.
            ladder = new[] { subject };
        }

        var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var anyFetch = false;
        foreach (var query in ladder)
        {
            if (string.IsNullOrWhiteSpace(query) || !tried.Add(query))
            {
                continue;
            }

            if (research.Research(query, ladderSource, tracer) <= 0)
            {
                continue;
            }

            anyFetch = true;
            ctx.Maintenance?.RebuildEntityStore();
            ctx.Maintenance?.RebuildNgramOracle();
            // The recursive retry clears the researcher, so the nested Try cannot start its own
            // research and the recursion is one level deep.
            var retried = Try(ctx with { AutoResearcher = null }, ladderSource, tracer);
            if (retried is not null)
            {
                return retried;  // a genuinely-landed edge already answered this plan
            }
        }

        // The decline is traced only when no query landed; landed records that still gave no
        // answer end silently.
        if (!anyFetch)
        {
            tracer.Record(TraceKind.RegionWalk, "recognizer: plan-null who/what-lead → research miss (honest decline)");
        }

        return null;
    }

    /// <summary>IR-driven describe subject: the <see cref="IntentTask.DescribeTask.Subject"/> of a
    /// describe task, or of the first describe part of a conjoined task (no parallel extractor).
    /// <c>null</c> when the IR carries none.</summary>
    private static string? DescribeSubjectFromIntent(IntentIr.IntentIr? intent)
    {
        if (intent?.Task is IntentTask.DescribeTask t
            && !string.IsNullOrWhiteSpace(t.Subject))
        {
            // A describe task wins over any conjoined parts; within a conjunction only the first
            // describe part with a subject is used.
            return t.Subject.Trim();
        }

        if (intent?.Task is IntentTask.ConjoinTask conjoin)
        {
            foreach (var part in conjoin.Parts)
            {
                if (part is IntentTask.DescribeTask pd && !string.IsNullOrWhiteSpace(pd.Subject))
                {
                    return pd.Subject.Trim();
                }
            }
        }

        return null;
    }

    /// <summary>Who/What describe-lead subject from the parsed question's <c>SubjectSurface</c>, else
    /// from a leading question-word marker.</summary>
    private static string? DescribeSubjectFromPrompt(ILanguage language, string prompt)
    {
        var q = language.ParseQuestion(prompt);
        var raw = q?.SubjectSurface?.Trim();
        if (!string.IsNullOrWhiteSpace(raw))
        {
            // Drop a leading article ("the denominator in X" -> "denominator in X").
            var parts = raw!.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The article is dropped only when another word follows, so a subject that is just
            // "the" stays as it is.
            if (parts.Length >= 2
                && parts[0].ToLowerInvariant() is "a" or "an" or "the")
            {
                return string.Join(' ', parts.Skip(1));
            }

            return raw;
        }

        // Question-word-led subject when the parse doesn't head the copula (long-span wh-topic asks).
        var norm = prompt.Trim().ToLowerInvariant();
        // Longer markers come before their prefixes ("what is a " before "what is "), so the first
        // match strips the article as well as the question words.
        foreach (var marker in new[]
                 {
                     "what is a ", "what is an ", "what is the ", "what is ",
                     "what are the ", "what are ", "what's a ", "what's an ",
                     "what's ", "what was a ", "what was an ", "what was the ", "what was ",
                     "who is ", "who was ", "who's ", "who are ", "who were ",
                 })
        {
            if (norm.StartsWith(marker, StringComparison.Ordinal))
            {
                // The match is found on the lowered text, but the slice comes from the original
                // trimmed prompt, so the subject keeps its casing; the two share the same length
                // because only the case was changed.
                var rest = prompt.Trim()[marker.Length..].Trim();
                var tail = rest.TrimEnd('?', '.', '!');
                return tail.Length == 0 ? null : tail;
            }
        }

        return null;
    }

    /// <summary>One LocationStage bind (no research loop)—shared by the definitional path and
    /// the main location gate.</summary>
    private static string? TryLocationAnswer(Pipeline.RecognizerStage.Context ctx, string prompt, Tracer tracer)
    {
        // A non-ngram oracle, or none, gives the location stage an empty oracle, and the entity
        // store passed is always a fresh empty one.
        var ngram = ctx.Oracle as NgramOracle ?? new NgramOracle();
        return LocationStage.Try(
            new LocationStage.Context(
                ctx.Vocab,
                ctx.Compounds ?? new CompoundStore(),
                new EntityStore(),
                ctx.Articles ?? new ArticleStore(),
                ctx.GrammarTriples,
                ngram,
                ctx.Language,
                Scratch: null),
            prompt,
            tracer);
    }

    /// <summary>The last link in the answerability chain: hand an open prompt to the compute
    /// capabilities. A failing capability is traced and yields <c>null</c>—never a fabricated answer.</summary>
    private static string? TryComputeCapabilities(IComputeCapabilityProvider caps, string prompt, Tracer tracer)
    {
        // Any exception from a capability is turned into a traced null, so a compute failure
        // becomes a decline instead of ending the turn.
        try
        {
            return caps.TryAnswer(prompt);
        }
        catch (Exception ex)
        {
            tracer.Record(TraceKind.RegionWalk,
                $"toolgen compute failed ({ex.GetType().Name}: {ex.Message})"
                + " — declining honestly, no fabricated answer");
            return null;
        }
    }
    /// <summary>
    /// Traces the decline, classifies the top unmet need into the capability-gap register when
    /// research and article stores exist, and sets the session's last understood intent.
    /// </summary>
    private static void RecordUnderstoodMiss(
        Pipeline.RecognizerStage.Context ctx,
        Session? session,
        QueryPlan plan,
        PlanEvaluator.Result? result,
        Tracer tracer)
    {
        var unmet = PlanNeeds.Unmet(ctx.Language, w => ctx.Vocab.TryGetId(w, out _), plan, result);
        // Only the first unmet need is classified and recorded; the rest appear in no trace or
        // register.
        var topNeed = unmet.Count > 0 ? unmet[0] : null;
        tracer.Record(TraceKind.RegionWalk,
            "recognizer: no honest answer — declined" + (topNeed is null ? string.Empty : " (unmet: " + topNeed.Prose + ")"));

        // The missed plan's subject: the holds/modal/fuzzy/describe display, else the plan's topic.
        var topic = (plan switch
        {
            HoldsPlan hp => hp.Display,
            ModalHoldsPlan mp => mp.Display,
            FuzzyHoldsPlan fp => fp.Display,
            DescribePlan dp => dp.Display,
            _ => TopicOf(plan),
        }) ?? string.Empty;

        // Capability-gap register: a miss is classified (extraction dropped it / render gap /
        // web lacked it) and recorded with its evidence and any suggested approach.
        if (topNeed is not null
            && ctx.AutoResearcher is not null
            && ctx.Articles is not null
            && ctx.RawSentences is not null)
        {
            var verdict = MissClassification.Classify(
                new MissClassification.Context(ctx.Articles, ctx.RawSentences),
                topNeed,
                HasSubstance(result));
            var gapLabel = verdict.Label switch
            {
                MissClassification.Label.ExtractionDroppedIt => "gather-miss:extraction-dropped-it",
                MissClassification.Label.RenderGap => "gather-miss:render-gap",
                _ => "gather-miss:web-lacked-it",
            };
            var evidenceNote = verdict.Sentence is null
                ? string.Empty
                : $" — evidence: \"{verdict.Sentence}\" ({verdict.Source})";
            var qualification = ctx.SourceQualification?.SuggestApproach(topNeed.Prose);
            var qualificationNote = qualification is null ? string.Empty : " — approach: " + qualification;
            tracer.Record(TraceKind.RegionWalk, "miss classified: " + gapLabel + evidenceNote + qualificationNote);
            ctx.CapabilityGaps?.Record(
                gapLabel,
                topic.Length > 0 ? topic : plan.Describe(),
                $"{plan.Describe()} — needed {topNeed.Prose}{evidenceNote}{qualificationNote}");
        }

        // The unanswered turn's subject becomes the session's last understood intent.
        if (session is not null
            && topNeed is not null
            && topic.Length > 0)
        {
            session.LastUnderstoodIntent = new UnderstoodIntent(
                plan.Describe(),
                topic,
                topNeed.Prose,
                SuppressLadder: OwnsAnswer(plan));
        }
    }

    /// <summary>UNDERSTOOD-MISS subject register: whether the plan OWNS its answer (the
    /// answer type is the plan's subject), so a rephrase of the missed question is truthful.</summary>
    private static bool OwnsAnswer(QueryPlan plan) => plan switch
    {
        NamePlan => true,
        CountPlan => true,
        ExtremePlan => true,
        NearestPlan => true,
        ArithmeticPlan => true,
        DifferencePlan => true,
        ComparePlan => true,
        DescribePlan => true,
        // Why / co-mention projections own no sovereign subject—truthful idk stays.
        ProjectPlan { Via: ProjectVia.Why or ProjectVia.CoMention } => false,
        ProjectPlan => true,
        ConjoinPlan c => c.Parts.All(OwnsAnswer),
        _ => false,
    };

    /// <summary>A missed plan still carries substance when a partial result recorded it.
    /// <c>Nearest</c> and <c>Scalar</c> are by definition a recorded number/member.</summary>
    private static bool HasSubstance(PlanEvaluator.Result? result) => result switch
    {
        PlanEvaluator.SetResult { Members.Count: > 0 } => true,
        PlanEvaluator.CountResult { StatedFact: not null } or PlanEvaluator.CountResult { Members.Count: > 0 } => true,
        PlanEvaluator.ExtremeResult => true,
        PlanEvaluator.HoldsResult => true,
        PlanEvaluator.DescribeResult => true,
        PlanEvaluator.NearestResult => true,
        PlanEvaluator.ScalarResult => true,
        PlanEvaluator.DifferenceResult { OnlyA.Count: > 0, OnlyB.Count: > 0 } => true,
        PlanEvaluator.CompareResult => true,
        PlanEvaluator.ConjoinResult c => c.Parts.Any(p => HasSubstance(p.Part)),
        _ => false,
    };

    /// <summary>Walks the first unmet need's query ladder through the auto-researcher; after each
    /// query that lands records, retries the answer.</summary>
    private static string? ResearchLadderAndRetry(
        Pipeline.RecognizerStage.Context ctx,
        QueryPlan plan,
        string prompt,
        Func<string?> retry,
        Tracer tracer)
    {
        var research = ctx.AutoResearcher;
        if (research is null)
        {
            return null;
        }

        // The unmet needs are computed with no result, so the whole plan is treated as unanswered
        // and only the first need's ladder is walked.
        var unmet = PlanNeeds.Unmet(ctx.Language, w => ctx.Vocab.TryGetId(w, out _), plan, null);
        if (unmet.Count == 0)
        {
            return null;
        }

        foreach (var query in unmet[0].Queries)
        {
            if (research.Research(query, prompt, tracer) <= 0)
            {
                continue;
            }

            ctx.Maintenance?.RebuildEntityStore();
            ctx.Maintenance?.RebuildNgramOracle();
            var retried = retry();
            if (retried is not null)
            {
                return retried;
            }
        }

        return null;
    }

    /// <summary>The subject surface of the prompt's compiled plan, or <c>null</c> when it compiles to
    /// no plan.</summary>
    public static string? SubjectSurfaceFromPrompt(Pipeline.RecognizerStage.Context ctx, string prompt)
    {
        System.ArgumentNullException.ThrowIfNull(ctx);
        System.ArgumentNullException.ThrowIfNull(prompt);

        // This path always uses QueryCompiler.Compile, not the IR builder that Try uses by
        // default, so its plan can differ from the one Try answers.
        var plan = QueryCompiler.Compile(ctx.Language, w => ctx.Vocab.TryGetId(w, out _), prompt);
        return plan is null ? null : TopicOf(plan);
    }

    private static string? TopicOf(QueryPlan plan) => plan switch
    {
        HoldsPlan h => PreferDisplay(h.Display, h.Subject),
        ModalHoldsPlan m => PreferDisplay(m.Display, m.Subject),
        FuzzyHoldsPlan f => PreferDisplay(f.Display, f.Subject),
        DescribePlan d => PreferDisplay(d.Display, d.Subject),
        ArithmeticPlan a => PreferDisplay(a.Display, a.Subject),
        ProjectPlan p => PreferDisplay(p.Display, p.Anchor),
        DifferencePlan d => PreferDisplay(d.DisplayA, d.SubjectA),
        ComparePlan c => PreferDisplay(c.DisplayA, c.SubjectA),
        ConjoinPlan { Parts.Count: > 0 } c => TopicOf(c.Parts[0]),
        _ => SetOf(plan) switch
        {
            FilterSet filter => filter.Argument,
            OfTypeSet ofType => ofType.Type,
            _ => null,
        },
    };

    private static SetExpr? SetOf(QueryPlan plan) => plan switch
    {
        NamePlan n => n.Set,
        CountPlan c => c.Set,
        ExtremePlan x => x.Set,
        NearestPlan n => n.Set,
        _ => null,
    };

    /// <summary>The gather loop's escalation policy: a partial enumeration (or a conjoined
    /// part that is one) may need another rung, while <see cref="PlanNeeds.Unmet"/>
    /// still owns the narrow gaps INSIDE a landed answer.</summary>
    private static bool WantsStatedUpgrade(PlanEvaluator.Result result)
        => result is PlanEvaluator.CountResult { Provenance: PlanEvaluator.Completeness.PartialEnumeration }
            || result is PlanEvaluator.ConjoinResult { Parts.Count: > 0 } c
                && c.Parts.Any(p => WantsStatedUpgrade(p.Part));

    /// <summary>Walks a result tree collecting the stored sentences it ran on.</summary>
    private static void CollectStatedFacts(PlanEvaluator.Result result, List<string> evidence)
    {
        switch (result)
        {
            // A count without a stated fact adds no evidence, so a partial enumeration's members
            // are not listed as premises.
            case PlanEvaluator.CountResult c when c.StatedFact is not null:
                evidence.Add(c.StatedFact);
                break;
            case PlanEvaluator.ExtremeResult x:
                evidence.Add(x.StatedFact);
                break;
            case PlanEvaluator.HoldsResult h: // The edge that settled the question is the evidence
                evidence.Add($"{h.StatedFact} [{h.Level}]");
                break;
            case PlanEvaluator.DescribeResult d: // The sentences the profile distils
                evidence.Add(d.Prose);
                break;
            case PlanEvaluator.ScalarResult s: // A computed value traces to its operands
                // Invariant culture keeps the decimal point fixed whatever the host culture, so
                // the trace text does not depend on locale.
                evidence.Add(string.Create(CultureInfo.InvariantCulture,
                    $"{s.Op.ToString().ToLowerInvariant()}({s.LeftOperand}, {s.RightOperand}) → {s.Value}"));
                break;
            case PlanEvaluator.NearestResult n: // Which subject/property/distance decided it
                evidence.Add(string.Create(CultureInfo.InvariantCulture,
                    $"{n.Winner.Surface}: {n.Property} = {n.Value} (nearest to {n.Reference} among {n.Considered} with stated values)"));
                break;
            case PlanEvaluator.ConjoinResult c:
                foreach (var part in c.Parts)
                {
                    CollectStatedFacts(part.Part, evidence);
                }

                break;
        }
    }

    /// <summary>The modal-force evaluator call: compiled <see cref="ModalHoldsPlan"/> →
    /// <see cref="ModalDeonticReasoner.AnswerModal"/>. A held answer returns the modal clause prose
    /// and records its <see cref="InferenceRecord"/>; <c>null</c> on no derivation.</summary>
    private static string? TryModalHolds(Pipeline.RecognizerStage.Context ctx, ModalHoldsPlan plan, Tracer tracer)
    {
        // Necessity is refuted first by stored counterexamples among the kind's instances; with
        // none, the modal ladder below owns the answer.
        if (plan.Asked == ModalForce.Necessity)
        {
            // A counterexample refutes necessity before the modal reasoner runs, so a stored
            // instance with a different attribute always outweighs a derived necessity.
            var gated = TryUniversalCounterexamples(ctx, plan, tracer);
            if (gated is not null)
            {
                return gated;
            }
        }

        var ctxM = new ModalDeonticReasoner.Context(ctx.GrammarTriples, ctx.Vocab, ctx.Language);
        var subj = plan.Display;
        // A plural subject is rephrased with an indefinite article on the singular subject, for
        // example "dogs" becoming "a dog", before the modal answer is composed.
        if (CopulaFor(ctx, plan.Display, plan.SubjectPlural) == "are")
        {
            var art = ctx.Language.IndefiniteArticle(plan.Subject, w => ctx.Vocab.TryGetId(w, out _));
            subj = art.Length > 0 ? art + " " + plan.Subject : plan.Subject;
        }

        var answered = ModalDeonticReasoner.AnswerModal(
            ctxM,
            subj,
            SubjectKeysFor(ctx, plan.Subject),
            plan.Property,
            plan.Asked);
        if (answered is null)
        {
            return null;
        }

        var actual = answered.Value;
        tracer.RecordInference(ModalDeonticReasoner.ToInference(actual));
        return actual.Text;
    }

    /// <summary>The necessity counterexample gate: stored instances of the subject whose Attr differs
    /// from the asked property refute the universal claim; <c>null</c> when there are none.</summary>
    private static string? TryUniversalCounterexamples(Pipeline.RecognizerStage.Context ctx, ModalHoldsPlan plan, Tracer tracer)
    {
        var cex = InductiveReasoner.Counterexamples(new InductiveReasoner.Context(ctx.GrammarTriples, ctx.Vocab, ctx.Language), plan.Subject, plan.Property);
        if (cex.Count == 0)
        {
            return null;
        }

        var subj = ctx.Language.PluralizeNoun(plan.Subject);
        var prop = plan.Property.ToLowerInvariant();
        // At most four distinct observed values are listed; two or more read as varieties, while a
        // single value falls back to one member example.
        var varieties = cex.Select(static h => h.Observed).Distinct(StringComparer.Ordinal).Take(4).ToList();
        string observedExample;
        if (varieties.Count >= 2)
        {
            observedExample = $"{Capitalize(subj)} come in several varieties "
                + $"({LocationStage.JoinEnglishList(varieties)} observed)";
        }
        else
        {
            var lead = cex[0];
            observedExample = $"For example, {lead.Member} is {lead.Observed}";
        }

        // The language's not-all template phrases the denial when present; otherwise the deny lead
        // carries the observed example alone.
        var notAllTemplate = ctx.Language.PolarNotAllTemplate;
        // An empty template means the language has no not-all phrasing, so the observed example
        // follows the deny lead alone.
        var deny = notAllTemplate.Length == 0
            ? ctx.Language.PolarDenyLead + observedExample + "."
            : ctx.Language.PolarDenyLead + string.Format(System.Globalization.CultureInfo.InvariantCulture, notAllTemplate, subj, prop)
                + " " + observedExample + ".";
        tracer.RecordInference(new InferenceRecord(
            ReasoningMode.Modal,
            cex.Select(static h => h.Member + " is " + h.Observed).Take(5).ToArray(),
            new[] { $"{cex.Count} counterexample(s) among instances of {plan.Subject}" },
            deny,
            "universal claim refuted by stored instance(s) whose Attr differs from the asked property"));
        return deny;
    }

    /// <summary>Key variants for a parsed subject surface: the lowered subject, its singular and
    /// plural, and its last word when multi-word.</summary>
    private static List<string> SubjectKeysFor(Pipeline.RecognizerStage.Context ctx, string subject)
    {
        var key = subject.ToLowerInvariant();
        var keys = new List<string> { key };
        void Add(string k)
        {
            // Empty forms are dropped and duplicates are kept out, so a noun whose singular equals
            // its plural adds one key.
            if (k.Length > 0 && !keys.Contains(k))
            {
                keys.Add(k);
            }
        }

        Add(ctx.Language.SingularizeNoun(key, w => ctx.Vocab.TryGetId(w, out _)));
        Add(ctx.Language.PluralizeNoun(key));
        var words = key.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 1)
        {
            Add(words[^1]);
        }

        return keys;
    }

    /// <summary>The fuzzy-logic evaluator call: compiled <see cref="FuzzyHoldsPlan"/> → the
    /// stored strength of the subject's matching edge → <see cref="FuzzyTruth.Degree"/> → band →
    /// <see cref="FuzzyTruth.Hedge"/> prose + its <see cref="InferenceRecord"/>. <c>null</c> (fall
    /// through) when no stored row matches the property's head—never a fabricated degree.</summary>
    private static string? TryFuzzyHolds(Pipeline.RecognizerStage.Context ctx, FuzzyHoldsPlan plan, Tracer tracer)
    {
        var prop = plan.Property.ToLowerInvariant();
        Record? edge = null;
        // Keys are tried in order (lowered, singular, plural, last word), and the first key with a
        // matching edge ends the search, so the exact form wins over broader forms.
        foreach (var key in SubjectKeysFor(ctx, plan.Subject))
        {
            // BOTH arcs#18 bucket shapes carry the degree (JSON-Lines bag principle—BucketShapeParityTests).
            foreach (var rec in ctx.GrammarTriples.Query(key, null)
                .Concat(ctx.GrammarTriples.QueryBySurface(key, null)))
            {
                // A match compares only the object's head word with the whole lowered property, so
                // a multi-word property never matches a single head.
                if (rec.Relation is TripleRelation.IsA or TripleRelation.Attr
                    && rec.Obj is not null
                    && string.Equals(ctx.Language.HeadWordOf(rec.Obj.Surface).Trim().ToLowerInvariant(), prop, StringComparison.Ordinal))
                {
                    edge = rec;
                    break;
                }
            }

            if (edge is not null)
            {
                break;
            }
        }

        if (edge is null)
        {
            return null;
        }

        // With no stored strength the degree is computed from zero strength and zero sources
        // rather than the answer being skipped, so a matched edge always yields a hedge.
        var strength = 0.0;
        var sources = 0;
        // The edge key comes from the single fact-edge derivation (GrammarTriples.FactEdgeKey.Of),
        // so a graded answer appears only where the corpus actually spoke on that edge.
        if (ctx.FactStrengths is { } strengths
            && strengths.TryGet(
                Brabevex.Engine.Substrate.GrammarTriples.FactEdgeKey.Of(ctx.Language, edge),
                out var entry))
        {
            strength = entry.Strength;
            sources = entry.Sources;
        }

        var degree = FuzzyTruth.Degree(true, strength, sources);
        var band = FuzzyTruth.BandOf(degree);
        var clause = $"{plan.Display} {CopulaFor(ctx, plan.Display, plan.SubjectPlural)} {plan.Property}";
        tracer.RecordInference(FuzzyTruth.ToInference(clause, degree, band, strength, sources));
        return Capitalize(FuzzyTruth.Hedge(band)) + " — " + clause + ".";
    }

    /// <summary>Kind-free inductive holds: generalize from the plan's subject over observed Attr
    /// rows; answer only when the asked property survives as a generalization, carrying the
    /// generalization edge as the structured finding.</summary>
    private static string? TryInductiveHolds(Pipeline.RecognizerStage.Context ctx, HoldsPlan plan, Tracer tracer)
    {
        var indCtx = new InductiveReasoner.Context(ctx.GrammarTriples, ctx.Vocab, ctx.Language);
        var propLower = plan.Property.ToLowerInvariant();
        foreach (var gen in InductiveReasoner.Generalize(indCtx, plan.Subject))
        {
            // Only Attr generalizations whose property equals the asked one exactly are used; the
            // first one returned is answered and the rest are ignored.
            if (gen.Relation != Brabevex.Engine.Substrate.TripleRelation.Attr
                || !string.Equals(gen.Property, propLower, StringComparison.Ordinal))
            {
                continue;
            }

            var instanceEdges = InductiveReasoner.MembersExhibiting(indCtx, gen);
            tracer.RecordInference(InductiveReasoner.ToInference(indCtx, gen, instanceEdges));
            return ctx.Language.FormatPolarHedgeLead(gen.Confidence)
                + gen.Describe(ctx.Language) + ".";
        }

        return null;
    }

    private static string CopulaFor(Pipeline.RecognizerStage.Context ctx, string display, bool subjectPlural = false)
    {
        // The caller's plural flag overrides the word checks; otherwise the display's last word
        // decides, for example "the red cars" gives "are".
        if (subjectPlural)
        {
            return "are";
        }

        var words = display.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var lastWord = words.Length > 0 ? words[^1] : display;
        if (ctx.Language.IsLikelyPluralNoun(lastWord.ToLowerInvariant(), w => ctx.Vocab.TryGetId(w, out _)))
        {
            return "are";
        }

        var sing = ctx.Language.SingularizeNoun(lastWord, w => ctx.Vocab.TryGetId(w, out _));
        // A last word whose singular differs from it (ignoring case) is treated as plural even
        // when the plural check said no.
        if (!string.Equals(lastWord, sing, StringComparison.OrdinalIgnoreCase))
        {
            return "are";
        }

        return "is";
    }

    private static string Render(Pipeline.RecognizerStage.Context ctx, QueryPlan plan, PlanEvaluator.Result result)
    {
        var lang = ctx.Language;
        switch (result)
        {
            case PlanEvaluator.SetResult set:
                if (set.Members.Count == 0)
                {
                    // Render's callers treat null as no answer even though the declared return
                    // type is not nullable.
                    return null!;
                }

                // Anti-fragment promotion: a member whose words all occur in a longer member's
                // surface reads as a fragment of it, so only the longer surface is printed.
                var promoted = set.Members
                    .Select(m => Capitalize(CanonicalMemberName(ctx, m.Surface)))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // A member is dropped when a longer member contains all its words, for example
                // "Luna" beside "Luna Lovegood"; only longer surfaces remove shorter ones, so
                // equal-length members both stay.
                var surfaces = promoted
                    .Where(n => !promoted.Any(o => o.Length > n.Length
                        && n.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(
                            w => o.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                   .Contains(w, StringComparer.OrdinalIgnoreCase))))
                    .ToList();

                if (plan is ProjectPlan { Via: ProjectVia.HasPart })
                {
                    return surfaces.Count == 1
                        ? surfaces[0] + "."
                        : LocationStage.JoinEnglishList(surfaces) + " — those are the ones I've found.";
                }

                // Any other projection's set is a plain list, never the HasPart rephrase.
                if (plan is ProjectPlan)
                {
                    return surfaces.Count == 1
                        ? surfaces[0] + "."
                        : LocationStage.JoinEnglishList(surfaces) + ".";
                }

                // A non-plural name ask gives only the first surface, even when the set holds more
                // than one.
                return plan is NamePlan { Plural: true } && surfaces.Count > 1
                    ? LocationStage.JoinEnglishList(surfaces) + " — those are the ones I've found."
                    : surfaces[0] + ".";
            // This arm has to come before the general count arm, or stated counts would be printed
            // as hedged enumerations.
            case PlanEvaluator.CountResult count when count.Provenance == PlanEvaluator.Completeness.Stated:
                return Capitalize(count.StatedFact!) + ".";
            case PlanEvaluator.CountResult count:
            {
                if (count.Members.Count == 0)
                {
                    return null!;
                }

                // The format drops a trailing zero and keeps one decimal place, for example 3
                // gives "3" and 2.5 gives "2.5".
                var num = count.Value.ToString("0.#", CultureInfo.InvariantCulture);
                var kind = count.Value == 1
                    ? lang.SingularizeNoun(count.Type)
                    : lang.PluralizeNoun(lang.SingularizeNoun(count.Type));
                var names = LocationStage.JoinEnglishList(
                    count.Members.Select(m => Capitalize(CanonicalMemberName(ctx, m.Surface))).ToList());
                return $"At least {num} {kind} that I've found: {names}. "
                    + "There may be more I don't know about.";
            }
            case PlanEvaluator.ExtremeResult x: // The person-valued extreme carries an authored fact verbatim
                return Capitalize(x.StatedFact) + ".";
            case PlanEvaluator.HoldsResult h when plan is HoldsPlan hp: // The settled verdict IS the sentence
            {
                var subjectDisplay = ProseSurface.TitleIfLowerMultiWord(hp.Display, lang);
                var copula = CopulaFor(ctx, subjectDisplay, hp.SubjectPlural);
                var leadPolarity = lang.FormatPolarLead(!hp.Negated);
                if (h.PartMembership)
                {
                    // h.Subject = the member thing; h.Property = the whole.
                    if (h.PartIsSubject)
                    {
                        var wholeArt = lang.IndefiniteArticleFor(h.Property);
                        var wholeFrag = string.IsNullOrEmpty(wholeArt) ? h.Property : wholeArt + " " + h.Property;
                        // A subject that is the part reads as "X is part of a Y"; otherwise the
                        // whole has the parts, and the property is pluralized.
                        return $"{leadPolarity}{subjectDisplay} {copula} part of {wholeFrag}.";
                    }

                    var containerPlural = lang.PluralizeNoun(h.Property);
                    var verb = copula == "are" ? "have" : "has";
                    return $"{leadPolarity}{subjectDisplay} {verb} {containerPlural}.";
                }

                if (h.KindMembership)
                {
                    // The kind's subject display comes from the asked plan unless the stored subject
                    // names a different head; the premises of the chain follow the verdict.
                    var kindSubject = KindSubjectDisplay(hp, h, lang);
                    var kindCopula = CopulaFor(ctx, kindSubject, hp.SubjectPlural);
                    string propClause;
                    if (hp.SubjectPlural)
                    {
                        propClause = lang.PluralizeNoun(h.Property);
                    }
                    else
                    {
                        var art = lang.IndefiniteArticleFor(h.Property);
                        propClause = string.IsNullOrEmpty(art) ? h.Property : art + " " + h.Property;
                    }

                    string verdict;
                    switch (h.Level)
                    {
                        case GeneralizationLevel.Generic:
                            verdict = $"{leadPolarity}{kindSubject} {kindCopula} typically {propClause}.";
                            break;
                        case GeneralizationLevel.Universal:
                            verdict = $"{leadPolarity}{kindSubject} {kindCopula} always {propClause}.";
                            break;
                        default:
                            verdict = $"{leadPolarity}{kindSubject} {kindCopula} {propClause}.";
                            break;
                    }

                    // Premises are listed only when the chain has more than one step; a single
                    // premise would only repeat the verdict.
                    if (h.KindPremises is { Count: > 1 } premises)
                    {
                        var sb = new System.Text.StringBuilder(verdict.TrimEnd('.'));
                        sb.Append(lang.PolarReasoningClause);
                        for (var i = 0; i < premises.Count; i++)
                        {
                            sb.Append(CultureInfo.InvariantCulture, $" ({i + 1}) {premises[i]}.");
                        }

                        return sb.ToString();
                    }

                    return verdict;
                }

                // An action-membership edge renders its stated claim under the polarity lead.
                if (h.ActionMembership && !string.IsNullOrWhiteSpace(h.StatedFact))
                {
                    var verbClaim = Capitalize(h.StatedFact!.TrimEnd('.'));
                    return leadPolarity + verbClaim + ".";
                }

                string rendered;
                switch (h.Level)
                {
                    case GeneralizationLevel.Universal:
                        rendered = $"{leadPolarity}{subjectDisplay} {copula} always {h.Property}.";
                        break;
                    case GeneralizationLevel.Generic:
                        rendered = $"{leadPolarity}{subjectDisplay} {copula} typically {h.Property}.";
                        break;
                    case GeneralizationLevel.Instance:
                        rendered = $"{leadPolarity}{subjectDisplay} {copula} {h.Property}.";
                        break;
                    default:
                        rendered = $"{leadPolarity}{subjectDisplay} {copula} {h.Property}, as far as I know.";
                        break;
                }

                return rendered;
            }
            case PlanEvaluator.DescribeResult d: // The EntityProfile sentences, ordered + emitted
                // Multi-sentence or multi-line prose is returned trimmed but otherwise as it is; a
                // single sentence is capitalized and given exactly one final period.
                return d.Prose.Contains('\n') || d.Prose.Contains(". ")
                    ? d.Prose.Trim() // structured lead + attribute spine render lines verbatim
                    : Capitalize(d.Prose.TrimEnd('.')) + ".";
            case PlanEvaluator.DifferenceResult d when d.OnlyA.Count > 0 && d.OnlyB.Count > 0:
                // Sharp-differ: ONLY_A/ONLY_B are STORED predicates (Attr / IsA / HasA), never a shared
                // token prefix and never an invented diff_/source_ template.
                var sharedKindLead = d.SharedKind is not null
                    ? "Both are " + lang.PluralizeNoun(lang.SingularizeNoun(d.SharedKind)) + ". "
                    : string.Empty;
                return sharedKindLead
                    + Capitalize(d.DisplayA) + " " + DifferenceClauses(ctx, d.OnlyA) + ", "
                    + $"while {d.DisplayB} {DifferenceClauses(ctx, d.OnlyB)}.";
            case PlanEvaluator.CompareResult compare when plan is ComparePlan:
            {
                // The polarity lead, copula and compare template come from the language.
                var lead = lang.FormatPolarLead(compare.Affirmed);
                var copula = compare.Affirmed ? lang.PolarPresentCopula : lang.PolarPresentNegCopula;
                var comparePattern = lang.PolarCompareTemplate;
                // With no compare template the answer is the lead and the first display only.
                if (comparePattern.Length == 0)
                {
                    return lead + compare.DisplayA;
                }

                return lead + string.Format(
                    CultureInfo.InvariantCulture,
                    comparePattern,
                    compare.DisplayA,
                    copula,
                    compare.Comparative,
                    compare.DisplayB,
                    compare.Basis);
            }
            // The subtraction is left minus right, so the left cued time is the death year; for
            // example 1955 minus 1879 prints 76 years, born 1879, died 1955.
            case PlanEvaluator.ScalarResult s when plan is ArithmeticPlan ap
                && ap.Op == ArithmeticOp.Subtract
                && ap.Left is ProjectPlan { Via: ProjectVia.CuedTime }
                && ap.Right is ProjectPlan { Via: ProjectVia.CuedTime }:
                // Derived age at death: the algebra subtracted two cued time reads (death minus birth).
                return Capitalize(ap.Display) + " was "
                    + s.Value.ToString("0", CultureInfo.InvariantCulture) + " years old "
                    + $"when they died (born {s.RightOperand.ToString("0", CultureInfo.InvariantCulture)}, "
                        + $"died {s.LeftOperand.ToString("0", CultureInfo.InvariantCulture)}).";
            // Today's year minus the birth year gives the current age, for example 2024 minus 1990
            // is 34; the "0" format rounds rather than truncates a fractional value.
            case PlanEvaluator.ScalarResult s when plan is ArithmeticPlan ap
                && ap.Op == ArithmeticOp.Subtract
                && ap.Left is EnvironmentPlan left && left.Input == EnvironmentInput.TodayYear
                && ap.Right is ProjectPlan { Via: ProjectVia.CuedTime }:
                // Current age: today's year minus the birth year composes a sentence with its basis.
                return Capitalize(ap.Display) + " is "
                    + s.Value.ToString("0", CultureInfo.InvariantCulture) + " years old "
                    + $"(born {s.RightOperand.ToString("0", CultureInfo.InvariantCulture)}).";
            case PlanEvaluator.NearestResult n:
            {
                // #96b: the measured nearest fact names the measured members' count (never promises
                // unstated ones), the comparison, the decisive value, and the deciding subject.
                static string V(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
                var kind = plan is NearestPlan np
                    ? lang.PluralizeNoun(PlanEvaluator.TypeOf(np.Set))
                    : "candidates";
                return $"Of the {n.Considered} {kind} I have values for, "
                    + $"{Capitalize(n.Winner.Surface)} has the {n.Property} nearest "
                    + $"to {V(n.Reference)}: {V(n.Value)}.";
            }
            case PlanEvaluator.ConjoinResult c:
            {
                var pieces = new List<string>();
                foreach (var part in c.Parts)
                {
                    // Parts that render nothing are left out, and the conjunction is null only
                    // when none rendered.
                    var frag = Render(ctx, part.Plan, part.Part);
                    if (frag is not null)
                    {
                        pieces.Add(frag);
                    }
                }

                return pieces.Count == 0 ? null! : string.Join(' ', pieces);
            }
        }

        return null;
    }

    private static InferenceRecord ToInference(QueryPlan plan, PlanEvaluator.Result result, string conclusion)
    {
        // A kind-membership hold's premises are the stored IsA edges the chain walk consumed
        // (a single sentence, the chain's endpoint, when no walk recorded one).
        if (result is PlanEvaluator.HoldsResult { KindMembership: true } kindHold)
        {
            // With no recorded chain, the stated fact stands as the single premise; the
            // null-forgiving operator assumes a kind-membership hold always carries one.
            var premises = kindHold.KindPremises is { Count: > 0 } chain
                ? chain.ToList()
                : new List<string> { kindHold.StatedFact! };
            return new InferenceRecord(
                ReasoningMode.Formal,
                premises,
                premises.Select(_ => "stored IsA edge").ToList(),
                conclusion,
                "transitive IsA chain — each stored step is a premise, so the conclusion is necessary");
        }

        // A partial result is labelled formal aggregation with a hedged justification; any other
        // shape is a plain lookup.
        var partial = IsPartial(result);
        var evidence = new List<string>();
        CollectStatedFacts(result, evidence);
        return new InferenceRecord(
            partial ? ReasoningMode.Formal : ReasoningMode.Lookup,
            new[] { plan.Describe() },
            evidence,
            conclusion,
            partial
                ? "aggregated over my known set — completeness not proven, answer hedged"
                : "retrieved from stored facts matching the compiled plan");
    }

    private static bool IsPartial(PlanEvaluator.Result result) => result switch
    {
        PlanEvaluator.CountResult c => c.Provenance == PlanEvaluator.Completeness.PartialEnumeration,
        PlanEvaluator.NearestResult => true, // #96b: nearest is measured over KNOWN candidates
        PlanEvaluator.ScalarResult => true, // Derived over STORED facts, never a stated row
        PlanEvaluator.ConjoinResult c => c.Parts.Any(p => IsPartial(p.Part)),
        _ => false,
    };

    /// <summary>Sharp-differ ONLY lists as clauses: "is a …" for IsA, "is …" for Attr, "has …" otherwise.</summary>
    private static string DifferenceClauses(Pipeline.RecognizerStage.Context ctx, IReadOnlyList<Record> facts)
    {
        var clauses = facts.Select(rec =>
        {
            var surface = rec.Obj.Surface;
            return rec.Relation switch
            {
                TripleRelation.IsA => "is " + (surface.Length > 0 && char.IsUpper(surface[0])
                    ? string.Empty
                    : ctx.Language.IndefiniteArticle(surface, w => ctx.Vocab.TryGetId(w, out _)) is { Length: > 0 } a
                        ? a + " "
                        : string.Empty) + surface,
                // Attr is a stored attribute, rendered bare.
                TripleRelation.Attr => "is " + surface,
                _ => "has " + surface,
            };
        }).ToList();
        return string.Join(" and ", clauses);
    }

    private static string? PreferDisplay(string display, string key) =>
        display.Length > 0 ? display : key;

    // Name-continuation: a set answer may carry a single proper-noun member ("Luna") beside the
    // full name it belongs to ("Luna Lovegood"). A stored name-like compound that word-spans the member
    // and carries grammar edges promotes the member to its full name. When two distinct such compounds
    // qualify, the member stays as it is.
    private static string CanonicalMemberName(Pipeline.RecognizerStage.Context ctx, string surface)
    {
        if (ctx.Compounds is null || ctx.Articles is null || surface.Contains(' '))
        {
            return surface; // compounds/articles absent (not a real query run) or a multi-word surface
        }

        var low = surface.ToLowerInvariant();
        // Only a name-like member is widened: a single PROPER NOUN, never a common noun or a number.
        if (!ctx.Vocab.TryGetId(low, out var memberId)
            || ctx.Vocab.Class(memberId) != OpClass.ProperNoun)
        {
            return surface;
        }

        (string Display, int Edges)? best = null;
        foreach (var entry in ctx.Compounds.All)
        {
            var disp = entry.Display.ToLowerInvariant();
            // The member must appear as a whole word next to at least one other word, so "Luna"
            // matches "Luna Lovegood" but not "Lunatic".
            if (!(disp.StartsWith(low + " ", StringComparison.Ordinal)
                || disp.EndsWith(" " + low, StringComparison.Ordinal)
                || disp.Contains(" " + low + " ", StringComparison.Ordinal)))
            {
                continue; // need a PROPER word-span: the name flanked by another word on a side (its first OR last name)
            }

            // The promoted label must be name-like (see IsNameLikeCompound).
            if (!IsNameLikeCompound(ctx, entry.Display))
            {
                continue;
            }

            // The grammar-edge count proves the compound means something in the corpus.
            var edges = GrammarReasoner.Attributes(ctx.GrammarTriples, disp).Count;
            if (edges <= 0)
            {
                continue;
            }

            // A second distinct qualifying compound returns the raw member at once, even when the
            // two compounds have different edge counts.
            if (best is not null
                && !string.Equals(best.Value.Display, entry.Display, StringComparison.Ordinal))
            {
                return surface; // ambiguous—keep the raw member, never guess a sibling split
            }

            best = (entry.Display, edges);
        }

        return best?.Display ?? surface;
    }

    /// <summary>A compound is name-like when it is 2-3 words and no known word is of an excluded
    /// class (number, common noun, unknown). Words not in the vocabulary stay permissive.</summary>
    private static bool IsNameLikeCompound(Pipeline.RecognizerStage.Context ctx, string display)
    {
        var parts = display.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only two- or three-word compounds count as name-like; a single word or a longer phrase
        // is rejected before any word is looked up.
        if (parts.Length < 2 || parts.Length > 3)
        {
            return false;
        }

        foreach (var part in parts)
        {
            if (!ctx.Vocab.TryGetId(part.ToLowerInvariant(), out var id))
            {
                continue; // articles / not-yet-stored acronyms ('the', 'r.m.d') stay permissive
            }

            var cls = ctx.Vocab.Class(id);
            if (cls is OpClass.Number or OpClass.CommonNoun or OpClass.Unknown)
            {
                return false; // a Number/NOUN/GARBAGE member is never a name (DEV-226)
            }
        }

        return true;
    }

    /// <summary>The answer-render front door the prose-smoke drives: the rendered surface,
    /// SHARING the pipeline's own <see cref="Render"/>. <c>null</c> when nothing renders.</summary>
    public static string? RenderShortAnswer(Pipeline.RecognizerStage.Context ctx, QueryPlan plan, PlanEvaluator.Result result)
        => Render(ctx, plan, result);

    /// <summary>The prose-smoke's modal-force entrypoint: the SAME <see cref="TryModalHolds"/>
    /// the pipeline calls, with a null tracer.</summary>
    public static string? ModalHoldsAnswer(Pipeline.RecognizerStage.Context ctx, ModalHoldsPlan plan)
        => TryModalHolds(ctx, plan, Tracer.Null());

    /// <summary>The prose-smoke's fuzzy-logic entrypoint: the SAME <see cref="TryFuzzyHolds"/>
    /// the pipeline calls, with a null tracer.</summary>
    public static string? FuzzyHoldsAnswer(Pipeline.RecognizerStage.Context ctx, FuzzyHoldsPlan plan)
        => TryFuzzyHolds(ctx, plan, Tracer.Null());

    private static string Capitalize(string s) =>
        s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>Subject display for a kind-membership verdict: the asked plan's display when it shares
    /// its head word with the stored subject (or the stored subject is empty), else the stored subject.</summary>
    private static string KindSubjectDisplay(HoldsPlan plan, PlanEvaluator.HoldsResult result, ILanguage lang)
    {
        var display = plan.Display.Trim();
        var subject = result.Subject.Trim();
        if (display.Length == 0)
        {
            return ProseSurface.TitleIfLowerMultiWord(subject, lang);
        }

        if (subject.Length == 0)
        {
            return ProseSurface.TitleIfLowerMultiWord(display, lang);
        }

        var displayHead = lang.HeadWordOf(lang.StripLeadingDeterminer(display)).Trim();
        var subjectHead = lang.HeadWordOf(lang.StripLeadingDeterminer(subject)).Trim();
        if (displayHead.Length > 0
            && subjectHead.Length > 0
            && string.Equals(displayHead, subjectHead, StringComparison.OrdinalIgnoreCase))
        {
            return ProseSurface.TitleIfLowerMultiWord(display, lang);
        }

        return ProseSurface.TitleIfLowerMultiWord(subject, lang);
    }

    /// <summary>Dependencies for the recognizer read path—bundled so the static stage does not
    /// take a long parameter list; the pipeline builds this once per turn.</summary>
    public sealed record Context(
        Brabevex.Engine.Substrate.GrammarTriples.Store GrammarTriples,
        Brabevex.Engine.Vocab.Vocab Vocab,
        ILanguage Language,
        IAutoResearcher? AutoResearcher = null,
        ISubstrateMaintenance? Maintenance = null,
        FactStrengthStore? FactStrengths = null,
        ArticleStore? Articles = null,
        CausalPassageComposer.IArticleRawSentences? RawSentences = null,
        CapabilityGapStore? CapabilityGaps = null,
        Brabevex.Engine.Compare.IVerbProfileEvidence? BroadVerbs = null,
        CompoundStore? Compounds = null,
        IWindowedCooccurrence? Windowed = null,
        IComputeCapabilityProvider? ComputeCapabilities = null,
        Func<DateTimeOffset>? Clock = null,
        SourceQualificationStore? SourceQualification = null,
        InducedConstituentGrammar? ConstituentGrammar = null,
        INgramOracle? Oracle = null);
}
