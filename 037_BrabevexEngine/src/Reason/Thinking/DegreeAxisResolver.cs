/*
 * Chooses the article subject that best matches a degree phrase, and there is no answer unless
 * every word of the phrase is in the vocabulary. An article whose lead tokens contain the exact
 * word run scores above graph matches. Otherwise its bigram graph scores the weakest transition in
 * the run, scaled per sentence. Subjects that share a word with the exclusion list are skipped.
 */
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Reason.Thinking;

public static class DegreeAxisResolver {
    public static string? Resolve(
        Vocab.Vocab vocab,
        ArticleStore articles,
        string degreePhrase,
        IReadOnlyList<string>? excludeSubjects = null) {
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(articles);
        ArgumentNullException.ThrowIfNull(degreePhrase);

        var ids = degreePhrase.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (ids.Length == 0) return null;
        var gids = new uint[ids.Length];
        for (var i = 0; i < ids.Length; i++) {
            if (!vocab.TryGetId(ids[i], out var gid)) return null;
            gids[i] = gid;
        }

        string? best = null;
        long bestScore = 0;
        foreach (var a in articles.All) {
            var surface = vocab.Surface(a.Subject.SurfaceId);
            if (surface.Length == 0) continue;
            if (NamesAny(surface, excludeSubjects)) continue;
            if (ContainsRun(a.LeadTokens, gids)) {
                // The boost puts literal matches ahead of graph scores below a billion; among
                // literal matches, more sentences win.
                const long literalRunBoost = 1_000_000_000L;
                var s = literalRunBoost + a.SentenceCount;
                if (s > bestScore) { best = surface; bestScore = s; }
                continue;
            }
            var graphScore = GraphRunCount(a, gids);
            if (graphScore <= 0) continue;
            // Example: a weakest transition count of 3 in a 12-sentence article scores 3 *
            // 1,000,000 / 12 = 250,000. Ties keep the earlier article.
            var score = graphScore * 1_000_000L / Math.Max(a.SentenceCount, 1);
            if (score <= bestScore) continue;
            best = surface;
            bestScore = score;
        }
        return best;
    }

    private static bool NamesAny(string subjectSurface, IReadOnlyList<string>? excludeSubjects) {
        // An exclusion matches only when it equals a whole lowercased word of the subject.
        if (excludeSubjects is null || excludeSubjects.Count == 0) return false;
        var words = subjectSurface.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var ex in excludeSubjects) {
            foreach (var w in words)
                if (string.Equals(w, ex, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    private static long GraphRunCount(Article article, uint[] ids) {
        // A one-word phrase has no transitions, so it can match only through the literal run
        // check.
        if (ids.Length < 2) return 0;
        long minTrans = long.MaxValue;
        for (var k = 0; k + 1 < ids.Length; k++) {
            if (!article.Graph.Bigrams.TryGetValue(
                    (TokenId.From(ids[k], 0), TokenId.From(ids[k + 1], 0)), out var c) || c == 0)
                return 0;
            if (c < minTrans) minTrans = c;
        }
        return minTrans == long.MaxValue ? 0 : minTrans;
    }

    private static bool ContainsRun(IReadOnlyList<TokenId> tokens, uint[] ids) {
        // Slides a window over the tokens, comparing surface ids in order.
        if (ids.Length == 0 || tokens.Count < ids.Length) return false;
        for (var i = 0; i <= tokens.Count - ids.Length; i++) {
            var ok = true;
            for (var j = 0; j < ids.Length; j++) {
                if (tokens[i + j].SurfaceId != ids[j]) { ok = false; break; }
            }
            if (ok) return true;
        }
        return false;
    }
}
