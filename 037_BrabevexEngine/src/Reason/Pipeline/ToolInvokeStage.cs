using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.Tools;
using Brabevex.Engine.Substrate.Bridge;
using Brabevex.Engine.Substrate.Tools;
using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.Reason.Pipeline;

// Raw-tool invoke grammar, including multi-step tool sequences.
// Holds the registry + bridge for target resolution, substrate language
// for confirmation copy, and the runner abstraction so tests can swap
// in a scripted spy.
//
// Stage 3c runs after the CRUD / Query stages (3a, 3b).
//
// Invariants:
//   * The account check only applies to tools that need a signed-in account
//     (McpToolCatalog.IsAvailable). A missing account surfaces a clear,
//     actionable guidance string ("use /login") — never a raw token.
//   * State-changing tools go through PendingToolInvoke confirmation
//     before execution.
//   * Tool outputs are attributed by tool id in the reply.
public static class ToolInvokeStage
{
    /// <summary>
    /// Whether a tool entry may be resolved in user chat (invoke-by-name and
    /// plan/execute). Only user-approved, read-only entries qualify.
    /// </summary>
    public static bool IsUserInvokable(ToolEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Both conditions are required, so a user-approved tool that changes state is still
        // refused for user chat.
        return entry.SourceKind == ToolSourceKind.UserApproved && entry.Contract.ReadOnly;
    }

    // Tries multi-step execution first, then single invoke. Returns null on miss.
    public static string? Try(
        Context ctx,
        string prompt,
        Session session,
        Tracer tracer,
        bool userAudience = false)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(tracer);

        // With an empty registry this stage never answers, not even from the bridge.
        if (ctx.Tools.IsEmpty)
        {
            return null;
        }

        // The sequence path goes first. Otherwise "x then y" could resolve as one invoke of x with
        // "then y" as its argument tail.
        var sequence = TrySequence(ctx, prompt, session, tracer, userAudience);
        if (sequence is not null)
        {
            return sequence;
        }

        return TryOne(ctx, prompt, session, tracer, userAudience);
    }

    /// <summary>
    /// Matched step count when chat would run a multi-tool plan (2+).
    /// </summary>
    public static int CountSequenceSteps(Context ctx, string prompt, bool userAudience = false)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(prompt);
        if (ctx.Tools.IsEmpty)
        {
            return 0;
        }

        // Returns 0 for anything short of a runnable multi-step plan, never 1.
        if (!TryPlanSteps(ctx, prompt, userAudience, out var plan) || plan.Count < 2)
        {
            return 0;
        }

        return plan.Count;
    }

    // Multi-step plan-act path. Every step must resolve to a known tool.
    // Each planned step is confirmed before execution; MCP
    // steps get per-tool schema validation. Fail-closed on the first tool
    // failure — remaining steps are not run (no runaway loops).
    private static string? TrySequence(
        Context ctx,
        string prompt,
        Session session,
        Tracer tracer,
        bool userAudience)
    {
        // Fewer than two steps is a miss here, so a lone invoke falls through to TryOne.
        if (!TryPlanSteps(ctx, prompt, userAudience, out var plan) || plan.Count < 2)
        {
            return null;
        }

        var accountId = session.AccountId ?? ctx.InvokeContext.AccountId;

        // Every step is checked for account, confirmation and schema before any step runs. A plan
        // that fails a check therefore runs nothing at all.
        foreach (var step in plan)
        {
            if (!McpToolCatalog.IsAvailable(step.Entry, accountId))
            {
                return "That tool needs a signed-in FenviNor account. Use /login <email> first.";
            }

            // The first state-changing step ends the turn. That step's tool id is stored as pending
            // with the prompt, so a yes runs the whole plan, and no step has run yet.
            if (!step.Entry.Contract.ReadOnly && !ctx.InvokeContext.UserConfirmed)
            {
                session.PendingToolInvoke = new PendingToolInvoke(step.Entry.ToolId, prompt);
                tracer.Record(
                    TraceKind.StageRan,
                    $"stage 3c: awaiting confirmation for {step.Entry.ToolId} " +
                    $"(multi-step plan, {plan.Count} tools)");
                return ComposeConfirmationRequest(ctx.Language, step.Entry);
            }

            if (step.Entry.HandlerKind == ToolHandlerKind.Mcp)
            {
                var schemaError = McpArgMapper.ValidateRequired(
                    step.Entry.InputSchemaJson,
                    step.ArgsJson);
                if (schemaError is not null)
                {
                    tracer.Record(
                        TraceKind.StateMutation,
                        "stage 3c: schema reject " + step.Entry.ToolId
                            + " (multi-step; no token leakage)");
                    return schemaError;
                }
            }
        }

        tracer.Record(
            TraceKind.StageRan,
            $"stage 3c: multi-step plan-act → {plan.Count} registry tools");

        var pieces = new List<string>(plan.Count);
        for (var i = 0; i < plan.Count; i++)
        {
            var step = plan[i];
            // Each step gets its own arguments, and the account resolved once above, on a copy of
            // the context. The shared ctx is left unchanged between steps.
            var stepCtx = ctx with
            {
                InvokeContext = ctx.InvokeContext with
                {
                    ArgumentsJson = step.ArgsJson,
                    AccountId = accountId,
                },
            };
            var (fragment, ok) = ExecuteWithStatus(stepCtx, step.Entry, tracer);
            pieces.Add(fragment.TrimEnd());

            // Fail-closed: a timed-out or non-zero-exit step is kept in the reply, and nothing
            // after it runs. With 4 steps failing at i = 1, remaining = 4 - 1 - 1 = 2.
            if (!ok)
            {
                var remaining = plan.Count - i - 1;
                tracer.Record(
                    TraceKind.StageRan,
                    $"stage 3c: multi-step fail-closed after {step.Entry.ToolId} " +
                    $"(remaining {remaining} not run)");
                if (remaining > 0)
                {
                    pieces.Add(
                        $"Stopped the plan after a tool error; {remaining} remaining step(s) were not run.");
                }

                // Fragments are joined with " Then ", mirroring the way the user chained the
                // request.
                return string.Join(" Then ", pieces);
            }
        }

        return string.Join(" Then ", pieces);
    }

    private static string? TryOne(
        Context ctx,
        string prompt,
        Session session,
        Tracer tracer,
        bool userAudience)
    {
        var target = ctx.Language.ParseToolInvokeTarget(prompt);
        if (target is null)
        {
            // No invoke marker — either pure chatter or plan-only prose that
            // belongs to the plan stage. Fall through so the rest of the
            // pipeline (plan/grafted/Echo) gets its turn.
            return null;
        }

        var (entry, argsTail) = ResolveTargetAndArgs(ctx.Tools, ctx.Bridge, target);
        if (entry is null)
        {
            // Marker matched but no registry or bridge entry resolves the
            // target — let the rest of the pipeline produce its fallback.
            return null;
        }

        // For user chat, an entry that is not user-invokable is treated as a miss, and the request
        // is passed on without an error reply.
        if (userAudience && !IsUserInvokable(entry))
        {
            return null;
        }

        // The session account takes precedence over the one carried in the invoke context.
        var accountId = session.AccountId ?? ctx.InvokeContext.AccountId;
        if (!McpToolCatalog.IsAvailable(entry, accountId))
        {
            return "That tool needs a signed-in FenviNor account. Use /login <email> first.";
        }

        // Confirmation gate. Read-only tools run immediately.
        if (!entry.Contract.ReadOnly && !ctx.InvokeContext.UserConfirmed)
        {
            session.PendingToolInvoke = new PendingToolInvoke(entry.ToolId);
            tracer.Record(
                TraceKind.StageRan,
                "stage 3c: awaiting confirmation for " + entry.ToolId);
            return ComposeConfirmationRequest(ctx.Language, entry);
        }

        // Map the NL keyword tail into an arguments JSON shape before dispatch.
        var argsJson = McpArgMapper.ToArgumentsJson(argsTail);

        // MCP path: validate required inputs against the tool's schema BEFORE
        // touching the network.
        if (entry.HandlerKind == ToolHandlerKind.Mcp)
        {
            // A schema error is returned as the reply, and the handler is never invoked.
            var schemaError = McpArgMapper.ValidateRequired(entry.InputSchemaJson, argsJson);
            if (schemaError is not null)
            {
                // Do not log argsJson — could contain a tenant/account token.
                tracer.Record(
                    TraceKind.StateMutation,
                    "stage 3c: schema reject " + entry.ToolId + " (no token leakage)");
                return schemaError;
            }
        }

        return Execute(
            ctx with
            {
                InvokeContext = ctx.InvokeContext with
                {
                    ArgumentsJson = argsJson,
                    AccountId = session.AccountId ?? ctx.InvokeContext.AccountId,
                },
            },
            entry,
            tracer);
    }

    // Split compound user prompts on sequence markers (" then " / " and then ")
    // and resolve each segment against the registry or bridge. Returns false when
    // any segment fails to resolve — caller leaves the prompt for the single-tool /
    // plan path.
    private static bool TryPlanSteps(Context ctx, string prompt, bool userAudience, out List<PlannedStep> plan)
    {
        plan = [];
        var parts = SplitSteps(prompt);
        if (parts.Count < 2)
        {
            return false;
        }

        foreach (var part in parts)
        {
            var target = ctx.Language.ParseToolInvokeTarget(part);
            if (target is null)
            {
                return false;
            }

            var (entry, argsTail) = ResolveTargetAndArgs(ctx.Tools, ctx.Bridge, target);
            if (entry is null)
            {
                return false;
            }

            // One step that is not user-invokable rejects the whole plan, not just that step.
            if (userAudience && !IsUserInvokable(entry))
            {
                return false;
            }

            plan.Add(new PlannedStep(entry, McpArgMapper.ToArgumentsJson(argsTail)));
        }

        return plan.Count >= 2;
    }

    // Splits at the earliest sequence marker each time, repeatedly.
    internal static List<string> SplitSteps(string prompt)
    {
        // Blank or whitespace-only prompts yield an empty list, which every caller treats as "not
        // a sequence".
        var trimmed = prompt.Trim();
        if (trimmed.Length == 0)
        {
            return new List<string>(0);
        }

        // Order: longest / explicit sequence markers first.
        string[] separators = [" and then ", " then ", "; "];
        foreach (var sep in separators)
        {
            // An index of 0 is skipped on purpose, so a prompt that begins with a marker ("then
            // run x") is not split into an empty first step.
            if (trimmed.IndexOf(sep, StringComparison.OrdinalIgnoreCase) > 0)
            {
                var parts = new List<string>(4);
                var rest = trimmed;
                // Each pass cuts at the earliest marker and keeps the rest. For "a then b; c" this
                // gives ["a", "b", "c"], since the markers may be mixed.
                while (true)
                {
                    var earliest = -1;
                    string? earliestSep = null;
                    foreach (var candidate in separators)
                    {
                        var idx = rest.IndexOf(candidate, StringComparison.OrdinalIgnoreCase);
                        if (idx > 0 && (earliest < 0 || idx < earliest))
                        {
                            earliest = idx;
                            earliestSep = candidate;
                        }
                    }

                    if (earliest < 0 || earliestSep is null)
                    {
                        // A trailing marker leaves an empty rest, which is dropped rather than
                        // kept as an empty step.
                        if (rest.Trim().Length > 0)
                        {
                            parts.Add(rest.Trim());
                        }

                        break;
                    }

                    parts.Add(rest[..earliest].Trim());
                    rest = rest[(earliest + earliestSep.Length)..];
                }

                // If this marker produced fewer than two parts, the next marker is tried. An empty
                // list comes back only when none of them yields two.
                if (parts.Count >= 2)
                {
                    return parts;
                }
            }
        }

        return new List<string>(0);
    }

    // Resolves the user's invoke target to a registry entry, falling back to
    // the persisted bridge so plugin tools listed in `tools list` become
    // invokable.
    internal static (ToolEntry? Entry, string ArgsTail) ResolveTargetAndArgs(
        ToolRegistry tools,
        Store bridge,
        string target)
    {
        ArgumentNullException.ThrowIfNull(tools);
        ArgumentException.ThrowIfNullOrEmpty(target);

        // First: registry.
        var registryMatch = tools.ResolveTarget(target);
        if (registryMatch is not null)
        {
            // The argument tail is whatever follows the matched id. See StripMatchedId for prefix
            // handling.
            var rest = StripMatchedId(target, registryMatch.ToolId);
            return (registryMatch, rest);
        }

        // Second: bridge. CLI subcommands like `portal status {theme}` are
        // discovered into BridgeEdges but not registered as invokable tools.
        // Pull them out as on-the-fly synthetic ToolEntries so the rest of
        // the pipeline (confirmation, schema validation, MCP / CLI handler
        // routing) works unchanged.
        var synthetic = ResolveFromBridge(tools, bridge, target);
        if (synthetic is not null)
        {
            var rest = StripMatchedId(target, synthetic.ToolId);
            return (synthetic, rest);
        }

        return (null, string.Empty);
    }

    private static string StripMatchedId(string target, string toolId)
    {
        // Tries the id as written first, then without the "brabevex " prefix. Target "portal status
        // x" with id "brabevex portal status" gives tail "x".
        var trimmed = target.Trim();
        var id = toolId.Trim();
        if (trimmed.StartsWith(id, StringComparison.OrdinalIgnoreCase))
        {
            return trimmed[id.Length..].Trim();
        }

        // "portal status" should match entry id "brabevex portal status" and
        // leave the args tail (the portal handle) intact.
        var withoutPrefix = id.StartsWith("brabevex ", StringComparison.OrdinalIgnoreCase)
            ? id["brabevex ".Length..]
            : id;
        if (trimmed.StartsWith(withoutPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return trimmed[withoutPrefix.Length..].Trim();
        }

        // Case-insensitive prefix fallback (covers "PORTAL STATUS X").
        var lowerTarget = trimmed.ToLowerInvariant();
        var lowerId = id.ToLowerInvariant();
        if (lowerTarget.IndexOf(lowerId, StringComparison.Ordinal) == 0)
        {
            // This slices by id.Length on the original string. Both branches here assume
            // lowercasing keeps lengths unchanged.
            return trimmed[id.Length..].Trim();
        }

        var lowerWithoutPrefix = withoutPrefix.ToLowerInvariant();
        if (lowerTarget.StartsWith(lowerWithoutPrefix, StringComparison.Ordinal))
        {
            return trimmed[withoutPrefix.Length..].Trim();
        }

        // No prefix match means no tail, so the tool runs with no arguments.
        return string.Empty;
    }

    internal static string? ExecutePending(Context ctx, string toolId, Tracer tracer)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentException.ThrowIfNullOrEmpty(toolId);
        ArgumentNullException.ThrowIfNull(tracer);

        // Registry ids resolve first, then bridge-synthesised tools by their exact id. An unknown
        // id returns null. UserConfirmed is forced true so the gate does not ask again.
        if (!ctx.Tools.TryGet(toolId, out var entry))
        {
            var bare = toolId.StartsWith("brabevex ", StringComparison.OrdinalIgnoreCase)
                ? toolId["brabevex ".Length..]
                : toolId;
            var bridged = ResolveFromBridge(ctx.Tools, ctx.Bridge, bare);
            if (bridged is null || !string.Equals(bridged.ToolId, toolId, StringComparison.Ordinal))
            {
                return null;
            }

            entry = bridged;
        }

        return Execute(
            ctx with { InvokeContext = ctx.InvokeContext with { UserConfirmed = true } },
            entry,
            tracer);
    }

    internal static string Execute(Context ctx, ToolEntry entry, Tracer tracer)
    {
        return ExecuteWithStatus(ctx, entry, tracer).Reply;
    }

    private static (string Reply, bool Ok) ExecuteWithStatus(Context ctx, ToolEntry entry, Tracer tracer)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(tracer);

        tracer.Record(
            TraceKind.StageRan,
            $"stage 3c: tool invoke → {entry.ToolId} ({entry.HandlerKind}, " +
            $"readOnly={entry.Contract.ReadOnly}, " +
            $"source={entry.SourceKind})");

        var watch = Stopwatch.StartNew();
        var result = ctx.Runner.Invoke(entry, ctx.InvokeContext);
        watch.Stop();

        tracer.Record(
            TraceKind.StageRan,
            $"stage 3c: {entry.HandlerKind} handler {watch.ElapsedMilliseconds}ms " +
            $"exit={result.ExitCode}");

        var reply = ComposeResult(entry, result);
        tracer.Record(TraceKind.StageRan, "stage 3c hit (tool invoke)");
        // Success means no timeout and exit code 0. Any other exit code stops a multi-step plan.
        var ok = !result.TimedOut && result.ExitCode == 0;
        return (reply, ok);
    }

    internal static string ComposeConfirmationRequest(ILanguage language, ToolEntry entry)
    {
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(entry);

        var template = language.ToolInvokeConfirmationTemplate;
        // An empty template falls back to built-in English text.
        if (template.Length == 0)
        {
            return "Running `" + entry.ToolId + "` would change state. Reply yes to confirm.";
        }

        // The template is a composite format string with the tool id as {0}. A malformed template
        // makes string.Format throw FormatException.
        return string.Format(CultureInfo.InvariantCulture, template, entry.ToolId);
    }

    internal static string ComposeDeclined(ILanguage language, string toolId)
    {
        ArgumentNullException.ThrowIfNull(language);
        ArgumentException.ThrowIfNullOrEmpty(toolId);

        var template = language.ToolInvokeDeclinedTemplate;
        if (template.Length == 0)
        {
            return "Okay — I won't run `" + toolId + "`.";
        }

        // The same {0} rule applies as for the confirmation template.
        return string.Format(CultureInfo.InvariantCulture, template, toolId);
    }

    // Builds a synthetic ToolEntry from the bridge graph. The longest bridge
    // edge ToolId that matches the user's target wins. Inferred contract:
    // CLI tools are non-read-only by default (they may mutate state); the
    // confirmation gate then kicks in exactly like a catalog tool.
    private static ToolEntry? ResolveFromBridge(ToolRegistry tools, Store bridge, string target)
    {
        if (bridge.IsEmpty)
        {
            return null;
        }

        var lowerTarget = target.ToLowerInvariant();
        ToolEntry? best = null;
        var bestLength = -1;

        foreach (var edge in bridge.Edges)
        {
            var candidate = edge.ToolId;
            if (candidate is null || candidate.Length == 0)
            {
                continue;
            }

            var lowerCandidate = candidate.ToLowerInvariant();
            // Strip the "brabevex " prefix so users can write either
            // "portal status" or "brabevex portal status" and match.
            var withoutPrefix = lowerCandidate.StartsWith("brabevex ", StringComparison.Ordinal)
                ? lowerCandidate["brabevex ".Length..]
                : lowerCandidate;

            // A match needs one of three things: the id without its prefix equals the target, ends
            // with " " + target, or the edge's NlConcept equals the target ignoring case. "status"
            // therefore matches "brabevex portal status".
            if (!string.Equals(withoutPrefix, lowerTarget, StringComparison.Ordinal)
                && !withoutPrefix.EndsWith(" " + lowerTarget, StringComparison.Ordinal)
                && !string.Equals(edge.NlConcept, lowerTarget, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Longest bridge ToolId wins when several edges overlap (brabevex
            // portal open vs brabevex portal show …).
            if (candidate.Length <= bestLength)
            {
                continue;
            }

            // If the registry already knows this id, route through it so
            // the canonical contract / handler kind take effect.
            if (tools.TryGet(candidate, out var registered))
            {
                best = registered;
            }
            else
            {
                // The synthetic entry is always a CLI tool with ReadOnly false. It therefore
                // always hits the confirmation gate and is never user-invokable.
                best = new ToolEntry
                {
                    ToolId = candidate,
                    DisplayName = edge.NlConcept,
                    HandlerKind = ToolHandlerKind.Cli,
                    Contract = new ToolContract
                    {
                        ArgsSchema = "--state <dir>",
                        // CLI tools may mutate state — give them the
                        // confirmation gate even if the bridge advertised
                        // them as fields-only.
                        ReadOnly = false,
                    },
                    CodeSymbol = edge.CodeSymbol,
                };
            }

            bestLength = candidate.Length;
        }

        return best;
    }

    internal static string ComposeResult(ToolEntry entry, Brabevex.Engine.Reason.Tools.ToolResult result)
    {
        // A timeout reply shows no output and no exit code, even if some were captured.
        if (result.TimedOut)
        {
            return "Tried to run `" + entry.ToolId + "` but it timed out.";
        }

        var snippet = PickSnippet(result);

        if (result.ExitCode == 0)
        {
            return snippet.Length > 0
                ? "Ran `" + entry.ToolId + "` successfully (exit 0). " + snippet
                : "Ran `" + entry.ToolId + "` successfully (exit 0).";
        }

        return snippet.Length > 0
            ? $"Ran `{entry.ToolId}` but it exited with code {result.ExitCode}. {snippet}"
            : $"Ran `{entry.ToolId}` but it exited with code {result.ExitCode}.";
    }

    /// <summary>
    /// Example: 300 chars of stdout become the first 240, end-trimmed, plus "…". Stderr is used
    /// only when stdout is blank after trimming.
    /// </summary>
    private static string PickSnippet(Brabevex.Engine.Reason.Tools.ToolResult result)
    {
        // Surface stdout first; fall back to stderr on empty stdout. Length
        // capped so the chat reply doesn't fill the terminal.
        var primary = result.StdOut.Trim();
        if (primary.Length == 0)
        {
            primary = result.StdErr.Trim();
        }

        if (primary.Length == 0)
        {
            return string.Empty;
        }

        // Cap counts UTF-16 chars, not display width.
        const int Cap = 240;
        return primary.Length <= Cap
            ? primary
            : primary[..Cap].TrimEnd() + "…";
    }

    /// <summary>
    /// Tool-invoke context: tool registry, bridge store, language for
    /// confirmation copy, the runner that executes tools, and the
    /// per-invoke context (arguments, account, confirmation).
    /// </summary>
    public sealed record Context(
        ToolRegistry Tools,
        Store Bridge,
        ILanguage Language,
        IToolRunner Runner,
        ToolInvokeContext InvokeContext);

    // Single segment in a multi-step plan. Entry comes from the registry or
    // the bridge; ArgsJson is the mapped arguments JSON for the step.
    private readonly record struct PlannedStep(ToolEntry Entry, string ArgsJson);
}
