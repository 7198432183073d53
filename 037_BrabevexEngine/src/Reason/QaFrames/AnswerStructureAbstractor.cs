using Brabevex.Engine.Language;

namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// Abstracts an agent answer into its <see cref="AnswerStructure"/>: each numbered line is a
/// plan step, each bulleted line a list item; other lines are split into sentences by the
/// language, where the first statement leads, later statements support, caveat-cued sentences
/// (<see cref="ILanguage.IsAnswerCaveatCue"/>) are caveats, and a question is a clarify move
/// before any content and a next-move offer after it.
/// </summary>
public static class AnswerStructureAbstractor
{
    public static AnswerStructure Abstract(ILanguage language, string answerText)
    {
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(answerText);

        var slots = new List<AnswerSlot>();
        int sentenceCount = 0;
        bool hasLead = false;
        bool hasContent = false;

        foreach (var rawLine in answerText.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
                continue;

            if (AFrameMoveExecutor.LooksNumbered(line) || LooksBulleted(line))
            {
                slots.Add(new AnswerSlot(AFrameMoveExecutor.LooksNumbered(line) ? AnswerSlotKind.PlanStep : AnswerSlotKind.ListItem));
                sentenceCount++;
                hasContent = true;
                continue;
            }

            var sentences = language.SplitSentences(line);
            // A line the language does not split is one sentence.
            IEnumerable<string> pieces = sentences.Count > 0 ? sentences : new[] { line };
            foreach (var piece in pieces)
            {
                var sentence = piece.Trim();
                if (sentence.Length == 0)
                    continue;
                sentenceCount++;

                AnswerSlotKind kind;
                if (sentence.EndsWith('?'))
                    kind = hasContent ? AnswerSlotKind.NextMove : AnswerSlotKind.Clarify;
                else if (language.IsAnswerCaveatCue(sentence))
                    kind = AnswerSlotKind.Caveats;
                else
                    kind = hasLead ? AnswerSlotKind.Support : AnswerSlotKind.LeadAnswer;

                if (kind == AnswerSlotKind.LeadAnswer)
                    hasLead = true;
                if (kind is not (AnswerSlotKind.Clarify or AnswerSlotKind.NextMove))
                    hasContent = true;
                slots.Add(new AnswerSlot(kind));
            }
        }

        return new AnswerStructure(slots, sentenceCount);
    }

    private static bool LooksBulleted(string line)
        => line.Length > 1 && line[0] is '-' or '*' or '•' && char.IsWhiteSpace(line[1]);
}
