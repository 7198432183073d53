namespace Brabevex.Engine.Reason.Commands;

/// <summary>
/// Where the handler sent us for this prompt. Brabevex.Engine never emits a channel response;
/// the chat host owns the response builder and renders the outcome.
/// </summary>
public sealed record CommandOutcome(
    /// <summary>
    /// If non-null, the engine returns this string to the host without running another
    /// resolve pass. Used by canned-response commands.
    /// </summary>
    string? Answer,
    /// <summary>
    /// If non-null (and Answer is null), the engine should rewrite the prompt and run another
    /// resolve pass. The host still owns the session — it can post-process the eventual
    /// answer if needed.
    /// </summary>
    string? Rewrite,
    /// <summary>
    /// If non-null, the engine pauses and asks the user to confirm before
    /// running.
    /// </summary>
    CommandConfirm? Confirm = null)
{
    /// <summary>Convenience for an Answer-only outcome.</summary>
    public static CommandOutcome OfAnswer(string answer) => new(answer, null, null);

    /// <summary>Convenience for a Rewrite-only outcome.</summary>
    public static CommandOutcome OfRewrite(string prompt) => new(null, prompt, null);

    /// <summary>Convenience for a Confirm outcome — pause and ask before executing.</summary>
    public static CommandOutcome OfConfirm(CommandConfirm confirm) => new(null, null, confirm);
}
