using System;
using Brabevex.Engine.Language;

namespace Brabevex.Engine.Reason.Understanding;

/// <summary>
/// BRIDGES the duration grammar (<see cref="QuestionAnalyzer"/>'s
/// <see cref="QuestionKind.HowLong"/> read) to the travel shape (<see cref="QuantitativeShape"/>).
/// The grammar already identifies the verb, the agent and the route arguments; this adapter just
/// re-packages that analysis into the shape.
///
/// <para>The role labeling for "X from HERE to THERE" ("drive from Chicago to Detroit") is read from the
/// grammar's arguments — <c>from</c> is the origin, <c>to</c> the goal — so the bridge holds for any
/// verb the grammar reads.</para>
/// </summary>
public static class TravelShapeBridge
{
    /// <summary>
    /// Read ONE travel-duration query ("how long does it take X to Y from A to B?") into the structured
    /// <see cref="QuantitativeShape"/>. <c>null</c> when the question isn't the travel shape.
    /// </summary>
    public static QuantitativeShape FromPrompt(ILanguage lang, string prompt)
    {
        ArgumentNullException.ThrowIfNull(lang);
        ArgumentNullException.ThrowIfNull(prompt);
        return FromFrame(QuestionAnalyzer.Analyze(lang, prompt));
    }

    /// <summary>
    /// The same bridge, but from an already analyzed <see cref="QuestionFrame"/>. <see cref="FromPrompt"/>
    /// just runs <see cref="QuestionAnalyzer.Analyze"/> first.
    /// </summary>
    public static QuantitativeShape FromFrame(QuestionFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // Only a HowLong question with a verb can yield a travel shape; any other kind returns
        // null without examining arguments.
        if (frame.Kind != QuestionKind.HowLong || frame.Verb is null) return null;

        // A question carrying items (extra legs or stops) is not the single-route shape. Decline.
        if (frame.Items.Count > 0) return null;

        // A missing agent becomes an empty string, so the shape always carries a non-null agent.
        var agent = frame.Agent ?? string.Empty;

        // "HERE to THERE" — point-to-point. A "from" + "to" pair beats a bare "to".
        if (frame.Arg("to") is { } to)
        {
            // When a "from" is present, FromTo carries the origin and its display phrase; without
            // it, the optional origin parameters default to empty strings.
            if (frame.Arg("from") is { } from)
            {
                return Shape(agent, frame.Verb, to, frame.ArgDisplay("to"), TravelGoalKind.FromTo,
                             from, frame.ArgDisplay("from"));
            }
            // A bare "to" beats "across" and "around": when a question has several of these, only
            // the "to" argument is used.
            return Shape(agent, frame.Verb, to, frame.ArgDisplay("to"), TravelGoalKind.To);
        }

        // "ACROSS thing".
        if (frame.Arg("across") is { } across)
            return Shape(agent, frame.Verb, across, frame.ArgDisplay("across"), TravelGoalKind.Across);

        // "AROUND thing".
        if (frame.Arg("around") is { } around)
            return Shape(agent, frame.Verb, around, frame.ArgDisplay("around"), TravelGoalKind.Around);

        // A bare "how long does X take?" carries no route: not the travel shape.
        return null;
    }

    /// <summary>
    /// Every shape built here uses the DurationTravel frame; origin and originPhrase stay empty
    /// unless the kind is FromTo.
    /// </summary>
    private static QuantitativeShape Shape(string agent, string verb, string target, string targetPhrase,
                                           TravelGoalKind kind, string origin = "", string originPhrase = "")
        => new(QuantFrame.DurationTravel, agent, verb, target, targetPhrase, kind, origin, originPhrase);
}
