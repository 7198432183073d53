/*
 * Maps a detected user affect onto session state and onto outgoing prose. ResolveTurnAffect first
 * turns a neutral detection into the Frustrated or Formal affect carried in LastAffect.
 * ApplyToSession then records it and may switch Register to Simple and set BriefMode, and
 * ShapeProse rewrites the reply by affect. Neutral changes nothing: it leaves session state alone
 * and returns prose unchanged. Urgent and Frustrated shaping share ShapeUrgent's two-sentence cut,
 * which relies on a local splitter that breaks only at a terminator followed by whitespace, a
 * quote or the end of the text.
 */
using System.Linq;
using Brabevex.Engine.Compose;
using Brabevex.Engine.Language;

namespace Brabevex.Engine.Reason;

/// <summary>
/// Mirrors detected <see cref="UserAffect"/> onto turn, register, and decode surfaces
/// (artifact 2026-07-09 T3).
/// </summary>
public static class AffectReciprocity
{
    /// <summary>Persists resolved affect onto session Turn* / Last* fields.</summary>
    public static void ApplyToSession(Session session, UserAffect affect)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Returning before any write means a neutral turn leaves LastAffect intact, which is what
        // lets ResolveTurnAffect carry Frustrated or Formal into the next continuation.
        if (affect == UserAffect.Neutral)
        {
            return;
        }

        session.TurnAffect = affect;
        session.LastAffect = affect;
        // Only an unset (default Standard) register is downgraded to Simple; a register the user already chose is
        // left alone.
        if (affect is UserAffect.Urgent or UserAffect.Frustrated && session.Register == Register.Standard)
        {
            session.Register = Register.Simple;
        }

        // Only Urgent forces brief mode; Frustrated shortens text through ShapeProse but leaves
        // BriefMode as it was.
        if (affect == UserAffect.Urgent)
        {
            session.BriefMode = true;
        }
    }

    /// <summary>Tempers mirrored prose to match the user's affect.</summary>
    public static string ShapeProse(ILanguage language, string prose, UserAffect affect)
    {
        ArgumentNullException.ThrowIfNull(language);
        // Null or blank prose is handed back as it came, so a null stays null rather than becoming
        // an empty string.
        if (string.IsNullOrWhiteSpace(prose) || affect == UserAffect.Neutral)
        {
            return prose;
        }

        // Any affect not listed here falls through to the unchanged prose.
        return affect switch
        {
            UserAffect.Urgent => ShapeUrgent(language, prose),
            UserAffect.Frustrated => ShapeFrustrated(language, prose),
            UserAffect.Humorous => ShapeHumorous(language, prose),
            UserAffect.Formal => ShapeFormal(language, prose),
            _ => prose,
        };
    }

    /// <summary>
    /// Resolves affect for continuation folds: a neutral continuation keeps
    /// <see cref="UserAffect.Frustrated"/> / <see cref="UserAffect.Formal"/>
    /// from the prior turn instead of treating it as a neutral reset.
    /// </summary>
    public static UserAffect ResolveTurnAffect(UserAffect detected, Session session)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (detected != UserAffect.Neutral)
        {
            return detected;
        }

        // Only Frustrated and Formal survive a neutral turn. For example, LastAffect Urgent with a
        // detected Neutral resolves to Neutral, so urgency and humour do not carry over.
        return session.LastAffect is UserAffect.Frustrated or UserAffect.Formal
            ? session.LastAffect
            : UserAffect.Neutral;
    }

    private static string ShapeUrgent(ILanguage language, string prose)
    {
        var sentences = SplitSentences(prose);
        // Text of one or two sentences is only trimmed. For example, "Yes. It runs daily." comes
        // back whole.
        if (sentences.Count <= 2)
        {
            return prose.Trim();
        }

        // Keeps the first two split sentences. For example, "A. B. C." becomes "A. B.", and a
        // period is added if the joined text does not end in a terminator.
        var brief = string.Join(" ", sentences.Take(2)).Trim();
        if (!brief.EndsWith(".", StringComparison.Ordinal)
            && !brief.EndsWith("?", StringComparison.Ordinal)
            && !brief.EndsWith("!", StringComparison.Ordinal))
        {
            brief += ".";
        }

        return brief;
    }

    private static string ShapeFrustrated(ILanguage language, string prose)
    {
        // The language supplies the acknowledgement; a blank value falls back to the built-in
        // line.
        var ack = language.AffectFrustrationAck;
        if (string.IsNullOrWhiteSpace(ack))
        {
            ack = "Understood — I'll keep this tight.";
        }

        var body = ShapeUrgent(language, prose);
        // The check is case-insensitive, so shaping text that already carries the acknowledgement
        // does not prefix it a second time.
        if (body.Contains(ack, StringComparison.OrdinalIgnoreCase))
        {
            return body;
        }

        // Trimming trailing periods first avoids a doubled period. For example, "Got it." plus
        // "Done." gives "Got it. Done.".
        return ack.TrimEnd('.') + ". " + body.TrimStart();
    }

    private static string ShapeHumorous(ILanguage language, string prose)
    {
        var lead = language.AffectHumorLead;
        if (string.IsNullOrWhiteSpace(lead))
        {
            // With no lead configured, humorous prose passes through untouched.
            return prose;
        }

        if (prose.StartsWith(lead, StringComparison.OrdinalIgnoreCase))
        {
            return prose;
        }

        // For example, lead "Ha." and prose "It is 4." give "Ha — It is 4.".
        return lead.TrimEnd('.') + " — " + prose.TrimStart();
    }

    private static string ShapeFormal(ILanguage language, string prose)
    {
        var shaped = prose.Trim();
        // At most one filler is removed, because of the break. For example, "Well, so, it works"
        // loses only "Well, " and its next letter is capitalised, giving "So, it works".
        foreach (var filler in new[] { "So, ", "Well, ", "Hey, ", "Okay, " })
        {
            if (!shaped.StartsWith(filler, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            shaped = shaped[filler.Length..].TrimStart();
            if (shaped.Length > 0 && char.IsLower(shaped[0]))
            {
                shaped = char.ToUpperInvariant(shaped[0]) + shaped[1..];
            }

            break;
        }

        return shaped;
    }

    private static List<string> SplitSentences(string prose)
    {
        var sentences = new List<string>();
        var start = 0;
        for (var i = 0; i < prose.Length; i++)
        {
            var c = prose[i];
            if (c is '.' or '!' or '?')
            {
                var end = i + 1;
                // A terminator closes a sentence only before whitespace, a quote or the end of the
                // text, so "3.5" stays inside one sentence.
                if (end >= prose.Length || char.IsWhiteSpace(prose[end]) || prose[end] is '"' or '\'')
                {
                    var sentence = prose[start..end].Trim();
                    if (sentence.Length > 0)
                    {
                        sentences.Add(sentence);
                    }

                    start = end;
                }
            }
        }

        // Text after the last terminator becomes a final sentence even without punctuation.
        if (start < prose.Length)
        {
            var tail = prose[start..].Trim();
            if (tail.Length > 0)
            {
                sentences.Add(tail);
            }
        }

        // If splitting yields nothing, the whole trimmed text is used as one sentence so non-blank
        // prose never gives an empty list.
        if (sentences.Count == 0 && prose.Trim().Length > 0)
        {
            sentences.Add(prose.Trim());
        }

        return sentences;
    }
}
