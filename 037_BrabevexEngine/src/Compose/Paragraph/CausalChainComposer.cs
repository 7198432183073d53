using Brabevex.Engine.Tokens;

namespace Brabevex.Engine.Compose.Paragraph;

/// <summary>
/// Walks the #CAUSE reverse edge two hops: cause(subject), then for
/// each such cause cause(cause). The result is a short causal chain, which is the
/// shape a question about causes wants.
/// </summary>
public static class CausalChainComposer
{
    /// <summary>
    /// A causal chain for the subject, at most <paramref name="limit"/> sentences.
    /// </summary>
    public static SubjectParagraph Compose(CausalReasoner.Context ctx, string subject, int limit)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(subject);
        var para = new SubjectParagraph { Subj = subject };
        // A zero or negative limit returns an empty paragraph without querying causes.
        if (limit <= 0)
        {
            return para;
        }

        var causes = CausalReasoner.DirectCauses(ctx, subject);
        if (causes.Count == 0)
        {
            return para;
        }

        string effect = subject.Trim();
        // Take(limit) caps first hops; the count check below still stops early because each hop
        // may add a second sentence.
        foreach (var edge in causes.Take(limit))
        {
            AddLine(para, $"A cause of {effect} is {edge.CauseDisplay}.", edge.RepArticleId);
            if (para.Sentences.Count >= limit)
            {
                break;
            }

            // The second hop: what causes the first cause. No self-loop, no repeat.
            var deeper = CausalReasoner.DirectCauses(ctx, edge.CauseDisplay)
                .FirstOrDefault(d => !string.Equals(d.CauseDisplay, effect, StringComparison.OrdinalIgnoreCase));
            if (deeper is not null)
            {
                AddLine(
                    para,
                    $"{Capitalize(edge.CauseDisplay)} is in turn caused " +
                    $"by {deeper.CauseDisplay}.",
                    deeper.RepArticleId);
                if (para.Sentences.Count >= limit)
                {
                    break;
                }
            }
        }

        return para;
    }

    private static void AddLine(SubjectParagraph para, string sentence, uint articleId)
    {
        para.Sentences.Add(sentence);
        para.Lines.Add(new ComposedLine
        {
            Sentence = sentence,
            ArticleId = articleId,
            Shape = "causal-chain",
        });
    }

    private static string Capitalize(string s) =>
        s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
