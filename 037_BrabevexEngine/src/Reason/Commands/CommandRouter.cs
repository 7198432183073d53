/*
 * Turns a chat prompt into a command outcome. A prompt starting with a slash is looked up by
 * command name; any other prompt is offered to each catalog command's intent matcher in catalog
 * order, and the first non-null argument wins, with null returned when none match. Mutating
 * commands do not run at once: they return a confirm carrying the slash name and argument, which a
 * caller later hands to ExecuteConfirmed to run the handler.
 */
namespace Brabevex.Engine.Reason.Commands;

using System;
using System.Globalization;
using Brabevex.Engine.Compare;
using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.Thinking;
using Brabevex.Engine.Reason.Tools;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Tracing;
using Brabevex.Engine.Vocab;

public sealed record CommandContext(
    ILanguage Language,
    Session Session,
    Store Grammar,
    Vocab Vocab,
    CompoundStore Compounds,
    EntityStore Entities,
    ArticleStore Articles,
    NgramOracle Ngrams,
    IAutoResearcher? Researcher = null,
    ISubstrateMaintenance? Maintenance = null,
    Tracer? Tracer = null,
    FactStrengthStore? FactStrengths = null,
    QuantityStore? Quantities = null,
    SeenSources? SeenSources = null,
    IAccountAuth? AccountAuth = null,
    ForgetTombstoneStore? ForgetTombstones = null,
    OpenQuestionQueue? OpenQuestions = null);

public static class CommandRouter
{
    public static CommandOutcome? Route(CommandCatalog catalog, CommandContext ctx, string prompt)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(prompt);

        // The trimmed text is used only for slash routing; intent matchers receive the original
        // untrimmed prompt.
        var trimmed = prompt.Trim();
        if (trimmed.StartsWith('/'))
        {
            // Dropping the leading slash turns "/forget cats" into the body "forget cats".
            return RouteSlash(catalog, ctx, trimmed.Substring(1));
        }

        foreach (var cmd in catalog.Commands)
        {
            var arg = cmd.IntentMatcher?.Invoke(ctx.Language, prompt);
            if (arg is not null)
            {
                return Execute(cmd, ctx, arg);
            }
        }

        return null;
    }

    private static CommandOutcome? RouteSlash(CommandCatalog catalog, CommandContext ctx, string body)
    {
        body = body.Trim();
        if (body.Length == 0)
        {
            return null;
        }

        // Splits at the first space only: "forget  the cat" gives the name "forget" and the
        // argument "the cat", and a body with no space gives an empty argument.
        var sp = body.IndexOf(' ');
        var slash = sp < 0 ? body : body.Substring(0, sp);
        var arg = sp < 0 ? string.Empty : body.Substring(sp + 1).Trim();

        var cmd = catalog.BySlash(slash);
        if (cmd is not null)
        {
            return Execute(cmd, ctx, arg);
        }

        // An unknown slash name yields an answer rather than null, so it never falls through to
        // intent matching.
        return CommandOutcome.OfAnswer($"I don't have a \"/{slash}\" command.");
    }

    // An admin-only command (`AdminOnly`) is declined for the guest Session and
    // runs normally for the admin; the decline is checked on both the direct and
    // confirm-gated paths, so a caller can never reach an admin-only command's
    // effect without an admin Session.
    private static CommandOutcome Execute(ChatCommand command, CommandContext ctx, string argRegion)
    {
        var declined = AdminDecline(command, ctx);
        if (declined is not null)
        {
            return declined;
        }

        // A mutating handler is reached only through ExecuteConfirmed after the user accepts the
        // confirm.
        return command.Mutating
            ? CommandOutcome.OfConfirm(BuildConfirm(command, ctx, argRegion))
            : command.Handler(ctx, argRegion);
    }

    /// <summary>
    /// Runs the handler directly without checking Mutating, and returns null for an unknown name,
    /// unlike RouteSlash.
    /// </summary>
    public static CommandOutcome? ExecuteConfirmed(CommandCatalog catalog, CommandContext ctx, string slash, string arg)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(slash);
        ArgumentNullException.ThrowIfNull(arg);

        var cmd = catalog.BySlash(slash);
        if (cmd is null)
        {
            return null;
        }

        // The admin check runs again against whatever context is passed in here.
        var declined = AdminDecline(cmd, ctx);
        if (declined is not null)
        {
            return declined;
        }

        return cmd.Handler(ctx, arg);
    }

    private static CommandOutcome? AdminDecline(ChatCommand command, CommandContext ctx)
    {
        if (!command.AdminOnly || ctx.Session.IsAdmin)
        {
            return null;
        }

        // An empty language string falls back to the built-in English text.
        var msg = ctx.Language.CommandAdminOnly;
        return CommandOutcome.OfAnswer(
            msg.Length > 0 ? msg : "Only an administrator can do that.");
    }

    private static CommandConfirm BuildConfirm(ChatCommand command, CommandContext ctx, string arg)
    {
        string prompt;
        if (!string.IsNullOrEmpty(command.ConfirmPrompt))
        {
            prompt = string.Format(CultureInfo.InvariantCulture, command.ConfirmPrompt, arg);
        }
        else
        {
            var generic = ctx.Language.CommandConfirmGeneric;
            prompt = generic.Length > 0
                ? generic
                : "This will change what I've stored. Want me to go ahead? (yes/no)";
        }
        return new CommandConfirm(prompt, command.Slash, arg);
    }
}
