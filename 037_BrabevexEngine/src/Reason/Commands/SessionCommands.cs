using System.Globalization;
using Brabevex.Engine.Language;

namespace Brabevex.Engine.Reason.Commands;

/// <summary>
/// The small commands that act on <em>the conversation</em> rather than on knowledge:
/// starting over, steering the topic, and reading back what's been covered. Each is
/// language-backed, so the words - and the matching of prose phrasings - come from the
/// language file.
///
/// The topic command carries a parameter; the read-only ones do not.
/// </summary>
public static class SessionCommands
{
    public static ChatCommand NewChat() => new(
        Slash: "new",
        Title: "New chat",
        Description: "Start a fresh conversation.",
        ArgHint: string.Empty,
        Mutating: false,
        Handler: (ctx, _) =>
        {
            // Reset happens before the acknowledgement is built; the reply text does not depend on
            // the session.
            ctx.Session.Reset();
            string ack = ctx.Language.CommandNewChatAck;
            return CommandOutcome.OfAnswer(ack.Length > 0 ? ack : "Started a fresh chat.");
        },
        IntentMatcher: (language, prompt) =>
            WholePromptMatch(language, prompt, language.NewChatPhrases) ? string.Empty : null);

    public static ChatCommand Topic() => new(
        Slash: "topic",
        Title: "Set topic",
        Description: "Focus the conversation on a subject.",
        ArgHint: "<subject>",
        Mutating: false,
        Handler: (ctx, arg) =>
        {
            string subject = arg.Trim();
            if (subject.Length == 0)
            {
                // This reply is fixed text; the other replies in this file read their wording from
                // the language file.
                return CommandOutcome.OfAnswer("Tell me a topic to focus on.");
            }
            ctx.Session.OverrideTopic(subject);
            string ack = ctx.Language.CommandTopicAck;
            return CommandOutcome.OfAnswer(ack.Length > 0
                ? string.Format(CultureInfo.InvariantCulture, ack, subject)
                : "Okay — let's focus on " + subject + ".");
        },
        IntentMatcher: (language, prompt) => LeadRemainder(language, prompt, language.SetTopicLeads));

    public static ChatCommand Topics() => new(
        Slash: "topics",
        Title: "Topics so far",
        Description: "List what we've talked about.",
        ArgHint: string.Empty,
        Mutating: false,
        Handler: (ctx, _) =>
        {
            var topics = ctx.Session.RecentTopics;
            if (topics.Count == 0)
            {
                string empty = ctx.Language.CommandTopicsEmpty;
                return CommandOutcome.OfAnswer(empty.Length > 0
                    ? empty
                    : "We haven't settled on a topic yet.");
            }
            string list = string.Join(", ", topics);
            string lead = ctx.Language.CommandTopicsList;
            return CommandOutcome.OfAnswer(lead.Length > 0
                ? string.Format(CultureInfo.InvariantCulture, lead, list)
                : "So far we've touched on: " + list + ".");
        },
        IntentMatcher: (language, prompt) => WholePromptMatch(
            language, prompt, language.RecentTopicsPhrases) ? string.Empty : null);

    public static ChatCommand Gaps() => new(
        Slash: "gaps",
        Title: "What I struggle with",
        Description: "See what I've had trouble answering.",
        ArgHint: string.Empty,
        Mutating: false,
        // These are the engine's own knowledge gaps, so hand them to the grounded query
        // rather than reflecting from a raw session list.
        Handler: (_, _) => CommandOutcome.OfRewrite("what can't you do"),
        IntentMatcher: null);

    public static ChatCommand Summary() => new(
        Slash: "summary",
        Title: "Recap",
        Description: "Summarize what we've talked about.",
        ArgHint: string.Empty,
        Mutating: false,
        Handler: (ctx, _) =>
        {
            var topics = ctx.Session.RecentTopics;
            // Only turns that produced a response are counted, so unanswered prompts don't inflate
            // the recap's exchange count.
            int turns = ctx.Session.Turns.Count(t => !string.IsNullOrWhiteSpace(t.Response));
            // Either condition alone yields the empty reply: topics with no answered turns, or
            // answered turns with no topic.
            if (turns == 0 || topics.Count == 0)
            {
                string empty = ctx.Language.CommandSummaryEmpty;
                return CommandOutcome.OfAnswer(empty.Length > 0
                    ? empty : "We haven't talked about anything yet.");
            }
            string list = string.Join(", ", topics);
            string lead = ctx.Language.CommandSummary;
            return CommandOutcome.OfAnswer(lead.Length > 0
                ? string.Format(CultureInfo.InvariantCulture, lead, turns, list)
                : $"In {turns} exchange(s) we've covered: {list}.");
        },
        IntentMatcher: (language, prompt) => WholePromptMatch(
            language, prompt, language.SummaryPhrases) ? string.Empty : null);

    /// <summary>True when the prompt, sentence terminator stripped and case folded, is one
    /// of the phrases - an exact, whole-prompt match, so an ordinary question or statement
    /// that merely contains the word is never taken as the command.</summary>
    private static bool WholePromptMatch(
        Brabevex.Engine.Language.ILanguage language, string prompt, IReadOnlyList<string> phrases)
    {
        string trimmed = language.TrimSentenceTerminators(prompt.Trim()).Trim();
        foreach (string phrase in phrases)
        {
            // The match is case-insensitive here, unlike the lead matching, which lowercases the
            // prompt and compares ordinally; leads must therefore be stored in lower case.
            if (trimmed.Equals(phrase, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// The remainder of a prompt that follows one of the given leads, or null when the
    /// prompt doesn't start with any lead that has something meaningful after it. Lets
    /// prose ("let's talk about bats") work when no <c>/command</c> is in use.
    /// </summary>
    private static string? LeadRemainder(
        Brabevex.Engine.Language.ILanguage language, string prompt, IReadOnlyList<string> leads)
    {
        string trimmed = language.TrimSentenceTerminators(prompt.Trim()).Trim();
        string lower = trimmed.ToLowerInvariant();
        foreach (string lead in OrderByLengthDesc(leads))
        {
            // A lead containing upper-case letters never matches, because only the prompt is
            // lowercased.
            if (lower.StartsWith(lead, StringComparison.Ordinal))
            {
                string remainder = trimmed[lead.Length..].Trim();
                if (remainder.Length > 0) return remainder;
            }
        }
        return null;
    }

    private static IEnumerable<string> OrderByLengthDesc(IReadOnlyList<string> items)
    {
        var list = items.ToList();
        // Longer leads first so "tell me more about" is tried before "tell me about".
        list.Sort((a, b) => b.Length.CompareTo(a.Length));
        return list;
    }
}
