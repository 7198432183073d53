using Brabevex.Engine.Language;
using Brabevex.Engine.Reason.Chat;
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.Reason.Commands;

/// <summary>
/// Tell the mind a fact, in the user's own words, to be consulted later:
/// "remember elephants are gray now." The sentence is read by the chat intake parser;
/// the triples that come out are promoted to user-authored facts, and the entity store
/// and n-gram oracle are rebuilt so later answers can draw on them.
/// </summary>
public static class RememberCommand
{
    public static ChatCommand Command() => new(
        Slash: "remember",
        Title: "Remember a fact",
        Description: "Keep something you tell me in mind for later.",
        ArgHint: "<fact>",
        Mutating: false,
        Handler: Handle, IntentMatcher: Match);

    private static CommandOutcome Handle(CommandContext ctx, string arg)
    {
        string fact = arg.Trim();
        if (fact.Length == 0)
        {
            return CommandOutcome.OfAnswer(Fallback(
                ctx.Language.CommandRememberNoFact,
                "Tell me a fact and I'll keep it in mind."));
        }

        var extracted = ChatIntake.ExtractTriples(
            new ChatIntake.Context(ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Ngrams, ctx.Language),
            fact);
        // Promotion is checked through its count: zero stored triples means the sentence held
        // nothing usable, and nothing is rebuilt.
        int stored = UserFactPromoter.Promote(ctx.Grammar, extracted, ctx.Language);
        if (stored == 0)
        {
            return CommandOutcome.OfAnswer(Fallback(
                ctx.Language.CommandRememberNothing,
                "I couldn't make out a fact there to remember."));
        }

        // The rebuilds come only after facts are stored so later answers see them; with no
        // maintenance service the facts are stored but the entity store and n-gram oracle are not
        // refreshed.
        ctx.Maintenance?.RebuildEntityStore();
        ctx.Maintenance?.RebuildNgramOracle();
        return CommandOutcome.OfAnswer(Fallback(
            ctx.Language.CommandRememberDone, "Got it — I'll remember that."));
    }

    /// <summary>
    /// "remember X" / "remind me that X" with X non-empty, trailing punctuation ignored.
    /// The bare imperative with nothing to keep is left to conversation (no fact, nothing
    /// matched), so a stray "remember." can't confirm memory of nothing.
    /// </summary>
    private static string? Match(ILanguage language, string prompt)
    {
        string trimmed = language.TrimSentenceTerminators(prompt.Trim()).Trim();
        string lowered = trimmed.ToLowerInvariant();
        // Longest lead first, so a lead that extends a shorter one isn't cut short.
        foreach (string lead in OrderByLengthDesc(language.RememberLeads))
        {
            if (lowered.StartsWith(lead, StringComparison.Ordinal))
            {
                string rest = trimmed[lead.Length..].Trim();
                if (rest.Length > 0)
                {
                    return rest;
                }
            }
        }

        return null;
    }

    private static IEnumerable<string> OrderByLengthDesc(IReadOnlyList<string> items)
    {
        List<string> ordered = items.ToList();
        ordered.Sort((a, b) => b.Length.CompareTo(a.Length));
        return ordered;
    }

    /// <summary>
    /// An empty language-pack string falls back to the built-in wording so the user never gets a
    /// blank reply.
    /// </summary>
    private static string Fallback(string template, string ifEmpty) =>
        template.Length > 0 ? template : ifEmpty;
}
