namespace Brabevex.Engine.Grammar.DependencyParser;

using System.Text;

/// <summary>
/// The aggressive POS tagger (spec Section 5.5). A greedy left-to-right pass over an averaged
/// structured perceptron, with this-pass predictions of the two tags to the left used as
/// features; that is what resolves the noun/verb homographs.
/// <para/>
/// Two integrity points. Normalization collapses every numeral and every year so the model
/// can never memorize test-set years as tokens. And the unambiguous dictionary short-circuits
/// single-tag words: a deterministic lexical lookup beats a statistical guess, and it is also
/// the cheap, honest path for the trivial signs.
/// </summary>
internal static class PosTagger
{
    public static string[] Tag(
        IReadOnlyList<string> tokens, PerceptronModel model, BrownClusters clusters,
        IReadOnlyDictionary<string, string> unambiguous)
    {
        int n = tokens.Count;
        var norm = new string[n];
        for (int i = 0; i < n; i++) norm[i] = Norm(tokens[i]);
        var tags = new string[n];
        // One score buffer is reused for every token.
        var sc = new double[model.LabelCount];
        int p1 = -1, p2 = -1;                  // this-pass tag ids one and two to the left
        for (int i = 0; i < n; i++)
        {
            int pick;
            // A dictionary tag counts only if the model knows it; otherwise the word falls through
            // to scoring, so a stale dictionary entry cannot produce an unknown label.
            if (unambiguous.TryGetValue(norm[i], out var u) && model.LabelId(u) >= 0) pick = model.LabelId(u);
            else
            {
                var feats = Feats(norm, tokens, i, p1, p2, model, clusters);
                model.Score(feats, sc);
                pick = Argmax(sc);
            }
            tags[i] = model.Label(pick);
            // Both dictionary and scored picks feed the history, so later tokens see this pass's
            // tags rather than gold tags.
            p2 = p1; p1 = pick;
        }
        return tags;
    }

    private static string Norm(string w)
    {
        // Feats reads the first character of each token, so it expects non-empty tokens.
        if (w.Length == 0) return w;
        bool hasDigit = false;
        foreach (char c in w) if (char.IsDigit(c)) { hasDigit = true; break; }
        if (hasDigit)
            return (w.Length == 4 && int.TryParse(w, out int y) && y > 1700 && y < 2200) ? "!YEAR" : "!DIGITS";
        return w.ToLowerInvariant();
    }

    /// <summary>Word shape: "Alpha-1054" becomes "Aa-0". The model's main handle on capitalized
    /// unknowns and on the project's compound names.</summary>
    private static string Shape(string w)
    {
        var sb = new StringBuilder(w.Length);
        char last = '\0';
        foreach (char c in w)
        {
            char k = char.IsUpper(c) ? 'A' : char.IsLower(c) ? 'a' : char.IsDigit(c) ? '0' : c;
            // Runs of the same class collapse: "Alpha-1054" gives A, a, -, 0, which is "Aa-0".
            if (k != last) sb.Append(k);
            last = k;
        }
        return sb.ToString();
    }

    private static List<string> Feats(
        string[] norm, IReadOnlyList<string> raw, int i, int p1, int p2,
        PerceptronModel m, BrownClusters cl)
    {
        string w = norm[i], r = raw[i];
        // Sentence edges are padded with <s> and </s>, so every window feature is always defined.
        string wm1 = i > 0 ? norm[i - 1] : "<s>", wm2 = i > 1 ? norm[i - 2] : "<s>";
        string wp1 = i < norm.Length - 1 ? norm[i + 1] : "</s>", wp2 = i < norm.Length - 2 ? norm[i + 2] : "</s>";
        string suf4 = w.Length >= 4 ? w[^4..] : w, suf3 = w.Length >= 3 ? w[^3..] : w,
               suf2 = w.Length >= 2 ? w[^2..] : w, suf1 = w[^1..];
        string pre1 = w[..1], pre2 = w.Length >= 2 ? w[..2] : w, pre3 = w.Length >= 3 ? w[..3] : w;
        string t1 = p1 >= 0 ? m.Label(p1) : "<s>", t2 = p2 >= 0 ? m.Label(p2) : "<s>";

        var f = new List<string>
        {
            "b", "w=" + w, "r=" + r,
            "sf4=" + suf4, "sf3=" + suf3, "sf2=" + suf2, "sf1=" + suf1,
            "pf1=" + pre1, "pf2=" + pre2, "pf3=" + pre3,
            "shape=" + Shape(r),
            "t1=" + t1, "t2=" + t2, "t12=" + t1 + "|" + t2,
            "t1w=" + t1 + "|" + w, "t1sf3=" + t1 + "|" + suf3,
            "wm1=" + wm1, "wm2=" + wm2, "wp1=" + wp1, "wp2=" + wp2,
            "wm1w=" + wm1 + "|" + w, "wwp1=" + w + "|" + wp1,
            "sufm1=" + (wm1.Length >= 3 ? wm1[^3..] : wm1),
            "sufp1=" + (wp1.Length >= 3 ? wp1[^3..] : wp1),
            "cl=" + cl.Prefix(w, 8), "cl4=" + cl.Prefix(w, 4),
            "clm1=" + cl.Prefix(wm1, 6), "clp1=" + cl.Prefix(wp1, 6),
            "t1cl=" + t1 + "|" + cl.Prefix(w, 6),
        };
        // all starts false for a one-character token, so "I" or "A" never gets allcaps. Any
        // non-uppercase character, digits included, clears it.
        bool capFirst = char.IsUpper(r[0]), hyph = r.Contains('-'), hasDig = false, capInside = false, all = r.Length > 1;
        for (int k = 0; k < r.Length; k++)
        {
            char c = r[k];
            if (char.IsDigit(c)) hasDig = true;
            if (k > 0 && char.IsUpper(c)) capInside = true;
            if (!char.IsUpper(c)) all = false;
        }
        // Capitalization on the first token is kept apart, because sentence-initial capitals say
        // little about proper nouns.
        if (capFirst) f.Add(i > 0 ? "capNotFirst" : "capFirst");
        if (hyph) f.Add("hyph");
        if (hasDig) f.Add("hasdig");
        if (capInside) f.Add("capInside");
        if (all) f.Add("allcaps");
        return f;
    }

    private static int Argmax(double[] sc)
    {
        // Ties keep the lowest label id. This needs LabelCount of at least one.
        int best = 0; double b = sc[0];
        for (int j = 1; j < sc.Length; j++) if (sc[j] > b) { b = sc[j]; best = j; }
        return best;
    }
}
