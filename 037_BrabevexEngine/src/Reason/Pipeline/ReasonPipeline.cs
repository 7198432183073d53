using System.Globalization;
using Brabevex.Engine.Compose.Forms;
using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Decode;
using Brabevex.Engine.Grammar.Induction;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.Builtins;
using Brabevex.Engine.Reason.Chat;
using Brabevex.Engine.Reason.Commands;
using Brabevex.Engine.Reason.QaFrames;
using Brabevex.Engine.Reason.Quantities;
using Brabevex.Engine.Reason.Thinking;
using Brabevex.Engine.Reason.Tools;
using Brabevex.Engine.Reason.Understanding;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.Tools;
using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.Reason.Pipeline;

/// <summary>
/// The reasoning hub every chat turn goes through (<see cref="ChatLayer"/>, primer test
/// queries, internal introspection). Per turn: apply the prompt directives, log the user turn,
/// settle a pending confirmation, route slash/intent commands, select the QA frame, then try the
/// stages in order — host built-ins (1.5), inventory count (1.6), write, modal, meta (2-meta),
/// location (2a), typed chain (2a-chain), action (2b), when, kind-of (3), induction, fuzzy, code
/// structure (3b), tool invoke (3c), the recognizer read path — and fall back to
/// <see cref="ThinkEntry.Think"/>. The first stage that answers ends the turn; <c>""</c> is a
/// decline. The turn's inference records are left on <see cref="Session.LastInferences"/>.
/// </summary>
public static class ReasonPipeline
{
    /// <summary>
    /// Every store and service a turn can reach. The first nine are the ones every stage reads
    /// (in <see cref="ThinkEntry.Context"/> order); the rest are optional and a stage that needs
    /// one that is absent is skipped.
    /// </summary>
    public sealed record Context(
        Brabevex.Engine.Vocab.Vocab Vocab,
        CompoundStore Compounds,
        EntityStore Entities,
        ArticleStore Articles,
        Brabevex.Engine.Substrate.GrammarTriples.Store GrammarTriples,
        NgramOracle NgramOracle,
        ILanguage Language,
        IComposeRunner ComposeRunner,
        CausalPassageComposer.IArticleRawSentences RawSentences,
        IAutoResearcher? AutoResearcher = null,
        ISubstrateMaintenance? Maintenance = null,
        CapabilityGapStore? CapabilityGaps = null,
        Brabevex.Engine.Substrate.Bridge.Store? Bridge = null,
        ToolSpecStore? ToolSpecs = null,
        Brabevex.Engine.Substrate.CodeGraph.Store? Code = null,
        IComputeGapFiller? ComputeGap = null,
        QuantityStore? QuantityFacts = null,
        FactStrengthStore? FactStrengths = null,
        SeenSources? SeenSources = null,
        OpenQuestionQueue? OpenQuestions = null,
        ReasonAudience Audience = ReasonAudience.User,
        ToolRegistry? Tools = null,
        IToolRunner? ToolRunner = null,
        string? StateDirectory = null,
        IReadOnlyDictionary<string, IMcpClient>? McpClients = null,
        IAccountAuth? AccountAuth = null,
        ForgetTombstoneStore? ForgetTombstones = null,
        InducedConstituentGrammar? ConstituentGrammar = null,
        QaFrameSubstrate? QaFrames = null,
        IWindowedCooccurrence? Windowed = null,
        SourceQualificationStore? SourceQualification = null,
        IComputeCapabilityProvider? ComputeCapabilities = null,
        Brabevex.Engine.Compare.IVerbProfileEvidence? BroadVerbs = null,
        StandingInducerLoop? StandingInducer = null,
        IArticleRawBlocks? RawBlocks = null,
        HostBuiltinCatalog? Builtins = null,
        CommandCatalog? Commands = null,
        Func<DateTimeOffset>? Clock = null)
    {
        public ChatIntake.Context AsChatIntakeContext() =>
            new(Vocab, Compounds, Entities, NgramOracle, Language, GrammarTriples);

        public CommandContext AsCommandContext(Session session, Tracer? tracer) =>
            new(Language, session, GrammarTriples, Vocab, Compounds, Entities, Articles, NgramOracle,
                AutoResearcher, Maintenance, tracer, FactStrengths, QuantityFacts, SeenSources,
                AccountAuth, ForgetTombstones, OpenQuestions);

        public WriteStage.Context AsWriteContext() =>
            new(Vocab, Compounds, Entities, Articles, GrammarTriples, NgramOracle, Language,
                ComposeRunner, RawBlocks ?? IArticleRawBlocks.Empty, AutoResearcher, Maintenance);

        public ModalStage.Context AsModalContext() =>
            new(Vocab, Compounds, Entities, Articles, GrammarTriples, NgramOracle, Language);

        public MetaStage.Context AsMetaContext() =>
            new(Vocab, Compounds, Entities, Articles, GrammarTriples, NgramOracle, Language);

        public LocationStage.Context AsLocationContext() =>
            new(Vocab, Compounds, Entities, Articles, GrammarTriples, NgramOracle, Language);

        public TypedChainStage.Context AsTypedChainContext() =>
            new(Vocab, GrammarTriples, Language, Windowed, StandingInducer);

        public ActionStage.Context AsActionContext() =>
            new(Vocab, Compounds, Entities, Articles, GrammarTriples, NgramOracle, Language);

        public WhenStage.Context AsWhenContext() =>
            new(Vocab, Compounds, Entities, Articles, GrammarTriples, NgramOracle, Language, RawSentences);

        public KindOfStage.Context AsKindOfContext() =>
            new(Vocab, Compounds, Entities, Articles, GrammarTriples, NgramOracle, Language);

        public InductionStage.Context AsInductionContext() =>
            new(GrammarTriples, Vocab, Language);

        public FuzzyStage.Context AsFuzzyContext() =>
            new(Vocab, Compounds, Entities, Articles, GrammarTriples, NgramOracle, Language, FactStrengths);

        /// <summary>Null when no code graph is mounted.</summary>
        public CodeQueryStage.Context? AsCodeQueryContext() =>
            Code is null ? null : new(Code, Language);

        /// <summary>Null unless a tool registry, bridge and runner are all mounted.</summary>
        public ToolInvokeStage.Context? AsToolInvokeContext(Session session) =>
            Tools is null || Bridge is null || ToolRunner is null
                ? null
                : new(Tools, Bridge, Language, ToolRunner,
                    new ToolInvokeContext(StateDirectory, CapabilityGaps, ToolSpecs,
                        UserConfirmed: false, AccountId: session.AccountId, ArgumentsJson: null,
                        McpClients: McpClients));

        public RecognizerStage.Context AsRecognizerContext() =>
            new(GrammarTriples, Vocab, Language, AutoResearcher, Maintenance, FactStrengths, Articles,
                RawSentences, CapabilityGaps, BroadVerbs, Compounds, Windowed, ComputeCapabilities, Clock,
                SourceQualification, ConstituentGrammar, NgramOracle);

        public ThinkEntry.Context AsThinkContext() =>
            new(Vocab, Compounds, Entities, Articles, GrammarTriples, NgramOracle, Language,
                ComposeRunner, RawSentences, AutoResearcher, Maintenance, CapabilityGaps, Bridge,
                ToolSpecs, Code, Audience, ComputeGap, QuantityFacts, OpenQuestions, QaFrames);
    }

    /// <summary>
    /// Reason about one prompt and return the answer, or <c>""</c> when every stage declined.
    /// </summary>
    public static string ReasonAbout(Context ctx, Session session, string prompt, ComposerKnobs knobs, Tracer tracer)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(knobs);
        ArgumentNullException.ThrowIfNull(tracer);

        int inferencesBefore = tracer.Inferences.Count;
        prompt = PromptDirectives.Apply(session, prompt);
        LogTurn(ctx, session, prompt);

        string answer = Dispatch(ctx, session, prompt, knobs, tracer) ?? string.Empty;

        session.LastEffectivePrompt = prompt;
        session.LastInferences = tracer.Inferences.Skip(inferencesBefore).ToArray();
        if (!string.IsNullOrWhiteSpace(answer))
            session.RecordResponse(answer, ctx.Language);
        return answer;
    }

    /// <summary>
    /// Logs the user turn unless the caller's intake already logged it (an unanswered last turn
    /// whose prompt is part of this one).
    /// </summary>
    private static void LogTurn(Context ctx, Session session, string prompt)
    {
        if (session.Turns.Count > 0)
        {
            var last = session.Turns[^1];
            if (last.Response.Length == 0 && last.Prompt.Trim().Length > 0
                && prompt.Contains(last.Prompt.Trim(), StringComparison.Ordinal))
                return;
        }
        var intent = ChatIntake.ClassifyIntent(ctx.AsChatIntakeContext(), prompt);
        session.Turns.Add(new Turn { Index = session.Turns.Count, Intent = intent.Tag(), Prompt = prompt });
    }

    private static string? Dispatch(Context ctx, Session session, string prompt, ComposerKnobs knobs, Tracer tracer)
    {
        var lang = ctx.Language;

        if (TryPending(ctx, session, prompt, knobs, tracer) is { } settled)
            return Hit(ctx, session, prompt, tracer, "pending", settled);

        // Commands: an answer ends the turn, a rewrite replaces the prompt for the stages below,
        // a confirm parks the command until the user's next turn.
        var outcome = CommandRouter.Route(ctx.Commands ?? CommandCatalog.Default, ctx.AsCommandContext(session, tracer), prompt);
        if (outcome is not null)
        {
            if (outcome.Answer is not null)
                return Hit(ctx, session, prompt, tracer, "command", outcome.Answer);
            if (outcome.Confirm is { } confirm)
            {
                session.PendingCommandConfirm = new PendingCommandConfirm(confirm.Slash, confirm.Arg);
                return Hit(ctx, session, prompt, tracer, "command", confirm.Prompt);
            }
            if (outcome.Rewrite is { Length: > 0 } rewrite)
            {
                tracer.Record(TraceKind.Orchestration, $"command rewrite → \"{rewrite}\"");
                prompt = rewrite;
            }
        }

        if (ctx.QaFrames is not null)
            session.LastQaFrameSelection = ctx.QaFrames.SelectForPrompt(prompt, tracer);

        string? answer = ChatBuiltinStage.TryWithPremiseGate(lang, prompt, tracer, ctx.Builtins,
            declineWhenBlocked: false, vocab: ctx.Vocab,
            kindEvidence: new SubstrateKindEvidence(ctx.GrammarTriples, ctx.Vocab, lang));
        if (answer is not null) return Hit(ctx, session, prompt, tracer, "builtin", answer);

        answer = CountStage.Try(ctx.AsKindOfContext(), ctx.AutoResearcher, session, lang, prompt, tracer);
        if (answer is not null) return Hit(ctx, session, prompt, tracer, "count", answer);

        if (WriteStage.Try(ctx.AsWriteContext(), session, prompt, knobs, tracer) is { } written)
            return Hit(ctx, session, prompt, tracer, "write", written.Prose);

        if (ModalStage.Enabled && ModalStage.Try(ctx.AsModalContext(), prompt, tracer) is { } modal)
            return Hit(ctx, session, prompt, tracer, "modal", modal);

        if (MetaStage.Try(ctx.AsMetaContext(), prompt, tracer) is { } meta)
            return Hit(ctx, session, prompt, tracer, "meta", meta);

        if (LocationStage.Try(ctx.AsLocationContext(), prompt, tracer) is { } location)
            return Hit(ctx, session, prompt, tracer, "location", location);

        if (TypedChainStage.Enabled && TypedChainStage.Try(ctx.AsTypedChainContext(), prompt, tracer) is { } chain)
            return Hit(ctx, session, prompt, tracer, "typed-chain", chain);

        if (ActionStage.Try(ctx.AsActionContext(), prompt, tracer) is { } action)
            return Hit(ctx, session, prompt, tracer, "action", action);

        if (WhenStage.Try(ctx.AsWhenContext(), prompt, tracer) is { } when)
            return Hit(ctx, session, prompt, tracer, "when", when);

        if (KindOfStage.Try(ctx.AsKindOfContext(), prompt, tracer) is { } kindOf)
            return Hit(ctx, session, prompt, tracer, "kind-of", kindOf);

        if (InductionStage.Enabled && InductionStage.Try(ctx.AsInductionContext(), prompt, tracer) is { } induced)
            return Hit(ctx, session, prompt, tracer, "induction", induced);

        if (FuzzyStage.Enabled && FuzzyStage.Try(ctx.AsFuzzyContext(), prompt, tracer) is { } fuzzy)
            return Hit(ctx, session, prompt, tracer, "fuzzy", fuzzy);

        if (ctx.AsCodeQueryContext() is { } codeCtx && CodeQueryStage.Try(codeCtx, prompt, tracer) is { } code)
            return Hit(ctx, session, prompt, tracer, "code", code);

        if (ctx.AsToolInvokeContext(session) is { } toolCtx
            && ToolInvokeStage.Try(toolCtx, prompt, session, tracer,
                userAudience: ctx.Audience == ReasonAudience.User) is { } tool)
            return Hit(ctx, session, prompt, tracer, "tool", tool);

        if (RecognizerStage.Enabled
            && RecognizerStage.Try(ctx.AsRecognizerContext(), prompt, tracer, session) is { } recognized)
            return Hit(ctx, session, prompt, tracer, "recognizer", recognized);

        tracer.StageEnter("think");
        var thought = ThinkEntry.Think(ctx.AsThinkContext(), session, prompt, knobs, knobs.MaxSentences, tracer);
        if (string.IsNullOrWhiteSpace(thought))
        {
            tracer.StageMiss("think");
            return null;
        }
        tracer.StageHit("think");
        return thought;
    }

    /// <summary>
    /// Settles whatever the previous turn left waiting for the user's word: a confirm-gated
    /// command, a state-changing tool, or a form-structure proposal. Each pending item lives for
    /// one turn; an answer that is neither yes nor no drops it and the turn reasons normally.
    /// </summary>
    private static string? TryPending(Context ctx, Session session, string prompt, ComposerKnobs knobs, Tracer tracer)
    {
        var lang = ctx.Language;

        if (session.PendingCommandConfirm is { } pendingCommand)
        {
            session.PendingCommandConfirm = null;
            switch (lang.ClassifyAffirmation(prompt))
            {
                case true:
                    var done = CommandRouter.ExecuteConfirmed(ctx.Commands ?? CommandCatalog.Default,
                        ctx.AsCommandContext(session, tracer), pendingCommand.Slash, pendingCommand.Arg);
                    if (done?.Answer is { } doneAnswer) return doneAnswer;
                    break;
                case false:
                    var cancelled = lang.CommandConfirmCancelled;
                    return cancelled.Length > 0 ? cancelled : "Okay, I won't do that.";
            }
        }

        if (session.PendingToolInvoke is { } pendingTool)
        {
            session.PendingToolInvoke = null;
            switch (lang.ClassifyAffirmation(prompt))
            {
                case true when pendingTool.Plan is { } plan && ctx.AsToolInvokeContext(session) is { } planCtx:
                    if (ToolInvokeStage.Try(planCtx with { InvokeContext = planCtx.InvokeContext with { UserConfirmed = true } },
                            plan, session, tracer, userAudience: ctx.Audience == ReasonAudience.User) is { } planRan) return planRan;
                    break;
                case true when ctx.AsToolInvokeContext(session) is { } toolCtx:
                    if (ToolInvokeStage.ExecutePending(toolCtx, pendingTool.ToolId, tracer) is { } ran) return ran;
                    break;
                case false:
                    return ToolInvokeStage.ComposeDeclined(lang, pendingTool.ToolId);
            }
        }

        if (session.PendingFormProposal is { } proposal)
        {
            session.PendingFormProposal = null;
            var trimmed = lang.TrimSentenceTerminators(prompt.Trim()).Trim();
            int option = -1;
            if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var picked)
                && picked >= 1 && picked <= proposal.Options.Count)
                option = picked - 1;
            else if (lang.ClassifyAffirmation(prompt) is { } affirmed)
            {
                if (!affirmed)
                {
                    var template = lang.WriteProposalDeclinedTemplate;
                    return template.Length > 0
                        ? string.Format(CultureInfo.InvariantCulture, template, proposal.Form)
                        : null;
                }
                option = 0;
            }
            if (option >= 0)
                return WriteStage.ComposeChosenStructure(ctx.AsWriteContext(), proposal, option, knobs, tracer).Prose;
        }

        return null;
    }

    /// <summary>Stages whose answers are not about a subject of the substrate, so they leave the session topic alone.</summary>
    private static readonly HashSet<string> NonTopicalStages = new(StringComparer.Ordinal)
    {
        "pending", "command", "builtin", "count", "write", "tool",
    };

    /// <summary>Traces the answering stage and, when a substrate question names a subject, makes it the session topic.</summary>
    private static string Hit(Context ctx, Session session, string prompt, Tracer tracer, string stage, string answer)
    {
        tracer.StageHit(stage);
        if (NonTopicalStages.Contains(stage))
            return answer;
        var subject = ctx.Language.ParseQuestion(prompt)?.SubjectSurface;
        if (!string.IsNullOrWhiteSpace(subject))
            session.LastResolvedSubject = subject;
        return answer;
    }
}
