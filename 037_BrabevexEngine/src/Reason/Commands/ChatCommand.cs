using Brabevex.Engine.Language;

namespace Brabevex.Engine.Reason.Commands;

/// <summary>
/// Pending destructive action awaiting confirmation. Engine emits a
/// <see cref="CommandOutcome"/> with this payload in its Meta; the chat endpoint
/// stores it server-side and returns a fresh CommandConfirm to the client. When
/// the client replies "yes", the endpoint looks up the stored pending action and
/// executes (Slash, Arg) directly, bypassing the catalog's normal handler path.
/// </summary>
public sealed record CommandConfirm(string Prompt, string Slash, string Arg);

/// <summary>Server-side record of an outstanding confirm token.</summary>
public sealed record PendingCommandConfirm(string Slash, string Arg);

/// <summary>
/// One chat command in the user-facing catalog. Each is a thin adapter over
/// an existing engine/service method (WhoAmISource, SourceListService, etc.).
/// The catalog renders these as:
///   - the in-chat command list (`/help` or `?`)
///   - slash invocations from the input bar
///   - natural-language intent matches (“list sources” → /sources)
///
/// Handlers MUST be deterministic and side-effect bounded — no LLM calls.
/// Anything that talks to the reasoner belongs in a regular LLM turn, not the
/// catalog. Matches are queried in catalog order; first hit wins.
///
/// `Mutating` flags commands that change state (remember, forget, sources/refresh).
/// Read-only commands skip the AI-engine permission/scope gate, which means
/// they also skip the per-request scope log and resource preview. That's fine
/// because none of them touch external resources.
/// </summary>
public sealed record ChatCommand(
    string Slash,
    string Title,
    string Description,
    string ArgHint,
    bool Mutating,
    // Returns a CommandOutcome that wraps the visible text plus metadata
    // (e.g. confirm token from /forget) the chat endpoint can use to build
    // structured fields without parsing the text.
    Func<CommandContext, string, CommandOutcome> Handler,
    // Returns the arg to pass to the handler when the user's free text matches
    // this command's intent, or null when it doesn't. Implementations should
    // use Language.MatchesAny (locale-aware as well as literal) so user
    // phrasings in any LanguageFormat locale are recognized.
    // Return string.Empty to match without args; null means not this command.
    Func<ILanguage, string, string> IntentMatcher,
    // When true, the command is hidden from /help and refused at invocation
    // for anonymous callers (Role=None). Authenticated non-admins still see
    // and can run it. Use for commands that touch the shared data store
    // (forget, source management).
    bool AdminOnly = false,
    // When set, the chat endpoint will NOT execute this command on the first
    // call. It returns a CommandConfirm containing this prompt and a token;
    // the client must resend with the token to actually run the handler.
    // Use only for destructive commands (forget).
    string? ConfirmPrompt = null);

public sealed class CommandCatalog
{
    private readonly IReadOnlyList<ChatCommand> _commands;
    private readonly Dictionary<string, ChatCommand> _bySlash;

    public CommandCatalog(IEnumerable<ChatCommand> commands)
    {
        // Fails fast on a null sequence. Null entries inside it are not checked and would throw
        // when their Slash is read below.
        ArgumentNullException.ThrowIfNull(commands);
        // Copies the input once so later changes to the caller's sequence can't change the
        // catalog; order is kept because intent matching goes in catalog order.
        _commands = commands.ToList();
        _bySlash = new Dictionary<string, ChatCommand>(StringComparer.OrdinalIgnoreCase);
        // Keys compare ordinal-ignore-case, so "/Forget" and "/forget" resolve to the same
        // command. A later command with a duplicate Slash overwrites the earlier one here, while
        // both stay in _commands and in the help list.
        foreach (var c in _commands) _bySlash[c.Slash] = c;
    }

    public IReadOnlyList<ChatCommand> Commands => _commands;

    /// <summary>
    /// Returns the subset of commands the caller is allowed to see / run.
    /// Anonymous callers (isAdmin=false) get the non-AdminOnly subset; signed-in
    /// admins get the full list.
    /// </summary>
    public IReadOnlyList<ChatCommand> VisibleCommands(bool isAdmin)
        => isAdmin ? _commands : _commands.Where(c => !c.AdminOnly).ToList();

    /// <summary>
    /// Returns null for an unknown slash rather than throwing, so callers must check. The lookup
    /// ignores case.
    /// </summary>
    public ChatCommand? BySlash(string slash)
        => _bySlash.TryGetValue(slash, out var c) ? c : null;

    /// <summary>
    /// The default catalog wired to known commands. Each handler's signature
    /// is `(CommandContext, string arg) -> CommandOutcome`.
    /// </summary>
    public static CommandCatalog Default { get; } = Build();

    /// <summary>
    /// List order matters: intent matches are tried in this order and the first hit wins, so put
    /// narrower phrasings before broader ones.
    /// </summary>
    private static CommandCatalog Build() => new CommandCatalog([
        WhatDoYouKnow.Command(),
        SessionCommands.NewChat(),
        SessionCommands.Topic(),
        SessionCommands.Topics(),
        SessionCommands.Summary(),
        SessionCommands.Gaps(),
        SourcesCommand.Command(),
        HowKnownCommand.Command(),
        ResearchCommand.Command(),
        BrainstormCommand.Command(),
        RememberCommand.Command(),
        ForgetCommand.Command(),
        AccountAuthCommands.Login(),
        AccountAuthCommands.WhoAmI(),
        AccountAuthCommands.Logout(),
    ]);
}
