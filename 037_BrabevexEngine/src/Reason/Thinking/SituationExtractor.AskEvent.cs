using Brabevex.Engine.Language;
using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Reason.Thinking;

public static partial class SituationExtractor
{
    /// <summary>
    /// The asked event: the question's verbs (lemmatized) name an event; when exactly one earlier
    /// sentence states that event, its quantities are flagged
    /// <see cref="SituationQuantity.IsAskEvent"/>. Nothing is flagged when no sentence or
    /// several sentences name it.
    /// </summary>
    private static void ApplyAskEventBinding(
        ILanguage language, IReadOnlyList<string> tokens, IReadOnlyList<int> sentenceIds, SituationModel model)
    {
        if (model.Unknowns.Count == 0 || tokens.Count == 0 || model.Quantities.Count == 0)
        {
            return;
        }
        Func<string, bool> known = w => model.Vocab is { } v && v.TryGetId(w, out _);
        string Lemma(string w) => language.LemmatizeVerb(w, known) ?? w;

        HashSet<string> goalEvents = new(StringComparer.Ordinal);
        foreach (SituationUnknown u in model.Unknowns)
        {
            foreach (string raw in u.Description.Split(
                [' ', '\t', '\n', ',', '.', ';', ':', '?', '!'], StringSplitOptions.RemoveEmptyEntries))
            {
                string w = raw.ToLowerInvariant();
                if (language.Classify(w) == OpClass.Verb)
                {
                    goalEvents.Add(Lemma(w));
                }
            }
        }
        if (goalEvents.Count == 0)
        {
            return;
        }

        // The question is the last sentence; only sentences before it can state the event.
        int question = sentenceIds[^1];
        int found = -1;
        for (int t = 0; t < tokens.Count; t++)
        {
            int s = sentenceIds[t];
            if (s >= question || s == found)
            {
                continue;
            }
            string w = tokens[t].TrimEnd('.', ',', ';', ':', '?', '!').ToLowerInvariant();
            if (w.Length == 0 || !goalEvents.Contains(Lemma(w)))
            {
                continue;
            }
            if (found >= 0)
            {
                return; // a second sentence names the event: ambiguous
            }
            found = s;
        }
        if (found < 0)
        {
            return;
        }
        for (int i = 0; i < model.Quantities.Count; i++)
        {
            if (model.Quantities[i].SentenceIndex == found)
            {
                model.MarkQuantityAskEvent(i);
            }
        }
    }
}
