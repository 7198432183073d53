namespace Brabevex.Engine.Reason.Understanding;

/// <summary>
/// The shape of answer a question asks for, read from its wh-word.
/// </summary>
public enum QuestionKind
{
    /// <summary>
    /// Members are distinguished by name only; nothing in these types depends on their numeric
    /// values.
    /// </summary>
    WhatIs,
    HowMany,
    HowMuch,
    HowLong,
    HowFar,
    HowFast,
    /// <summary>
    /// Unknown is also the kind of QuestionFrame.Empty, so it covers both an unparseable question
    /// and one with no recognised wh-word.
    /// </summary>
    Unknown,
    How,
    HowLarge,
    HowSmall,
    HowTall,
}

/// <summary>
/// One enumerated item in a question — a noun with an optional count.
/// <see cref="Count"/> is null when the question names the item without a number.
/// </summary>
public sealed record QItem(string Noun, double? Count);

/// <summary>
/// One slot of the question, read off its <i>syntactic role</i> rather than a word-to-measure table.
/// <see cref="Role"/> is the marker word — the preposition that opened the slot
/// (<c>at</c>, <c>for</c>, <c>in</c>, <c>to</c>, …) — and is all the knowledge that distinguishes them.
/// </summary>
/// <param name="Role">The marker word that introduced the slot ("at", "for", "to", "over" …).</param>
/// <param name="Phrase">The slot's content phrase.</param>
/// <param name="Display">The same phrase with its determiner attached: natural to speak.</param>
public sealed record QArg(string Role, string Phrase, string Display);

/// <summary>
/// A question read by <i>syntactic role</i> rather than by word-to-domain lookup: the wh-word's role
/// gives the kind, the root's <c>nsubj</c> the subject, a direct object the agent, adverbial markers
/// the slots and conjunctions the items. <see cref="Args"/> carry both the content phrase and its
/// <see cref="QArg.Display"/> for speech.
/// </summary>
/// <param name="Kind">One of the wh-kinds, or <see cref="QuestionKind.Unknown"/>.</param>
/// <param name="Degree">The <c>how</c> wh-word's head token ("long", "far", "fast", "many", "much"); null otherwise.</param>
/// <param name="Verb">The lexical verb being asked about; null when none.</param>
/// <param name="Subject">What the question is about; null when the question has none.</param>
/// <param name="Agent">Who acts — the light verb's direct object ("you" in "how long does it take you …"); null when absent.</param>
/// <param name="Args">Keyed adverbial slots, in the question's own order.</param>
/// <param name="Items">Enumerated nouns — with counts when a number modifies them; a how-many ask adds its counted noun.</param>
public sealed record QuestionFrame(
    QuestionKind Kind,
    string? Degree,
    string? Verb,
    string? Subject,
    string? Agent,
    IReadOnlyList<QArg> Args,
    IReadOnlyList<QItem> Items)
{
    /// <summary>The frame for a question the parser could not read.</summary>
    public static readonly QuestionFrame Empty = new(
        QuestionKind.Unknown, null, null, null, null,
        Array.Empty<QArg>(), Array.Empty<QItem>());

    /// <summary>The content phrase of the slot with the given marker, or null if absent.</summary>
    public string? Arg(string role)
        => Find(role)?.Phrase;

    /// <summary>The natural-language phrase of the slot with the given marker ("to the surface of the Sun"), or null if absent.</summary>
    public string? ArgDisplay(string role)
        => Find(role)?.Display;

    /// <summary>
    /// Role matching is ordinal and case-sensitive, and only the first slot with a given marker is
    /// returned when a question repeats one, e.g. two "to" phrases.
    /// </summary>
    private QArg? Find(string role) =>
        Args.FirstOrDefault(a => string.Equals(a.Role, role, StringComparison.Ordinal));
}
