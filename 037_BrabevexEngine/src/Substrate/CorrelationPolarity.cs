namespace Brabevex.Engine.Substrate;

using System.Text;

/// <summary>
/// Corpus-grounded correlation polarity. Where does corpus EXPRESSLY assert the correlation
/// versus negate it ("X causes Y" vs "X does not cause Y")? Retrieve sentences co-mentioning
/// X's and Y's variants, then decide by surface negation.
/// </summary>
public static class CorrelationPolarity
{
    /// <summary>
    /// Bag-of-sentences → counts. A sentence is NEGATED when it carries any explicit negation
    /// marker. Mixed evidence (some affirm, some deny) is reported as <see cref="Verdict.Mixed"/>,
    /// not forced into a confident split.
    /// </summary>
    public static Verdict Scan(IEnumerable<string> sentences,
        IReadOnlyCollection<string> xVariants,
        IReadOnlyCollection<string> yVariants,
        IReadOnlyCollection<string> negationMarkers)
    {
        ArgumentNullException.ThrowIfNull(sentences);
        // Plain strings are paired with an empty source, so evidence built from this overload
        // always carries an empty Source.
        return Scan(Pairs(sentences), xVariants, yVariants, negationMarkers);
    }

    /// <summary>
    /// Sentence/source pairs → counts. Only sentences mentioning both an X variant and a Y
    /// variant count; the first affirming and the first denying sentence are kept as evidence.
    /// </summary>
    public static Verdict Scan(IEnumerable<(string Sentence, string Source)> sentences,
        IReadOnlyCollection<string> xVariants,
        IReadOnlyCollection<string> yVariants,
        IReadOnlyCollection<string> negationMarkers)
    {
        ArgumentNullException.ThrowIfNull(sentences);
        ArgumentNullException.ThrowIfNull(xVariants);
        ArgumentNullException.ThrowIfNull(yVariants);
        ArgumentNullException.ThrowIfNull(negationMarkers);
        var x = ToSet(xVariants);
        var y = ToSet(yVariants);
        var neg = ToSet(negationMarkers);
        int affirm = 0, deny = 0;
        Evidence? affirmE = null, denyE = null;
        foreach (var (sentence, source) in sentences)
        {
            // Null sentences are skipped rather than counted, so they never affect either tally.
            if (sentence is null) continue;
            var toks = Tokenize(sentence);
            // A sentence counts only when it holds at least one X variant and one Y variant as
            // whole tokens; a variant containing spaces or punctuation can never match, because
            // tokens never contain them.
            if (!toks.Overlaps(x) || !toks.Overlaps(y)) continue;
            // Only the first sentence of each polarity is kept as evidence, and later ones just
            // raise the count. A null source becomes an empty string.
            if (IsNegated(toks, neg)) { deny++; denyE ??= new Evidence(sentence.Trim(), source ?? string.Empty); }
            else { affirm++; affirmE ??= new Evidence(sentence.Trim(), source ?? string.Empty); }
        }
        return new Verdict(affirm, deny, affirmE, denyE);
    }

    private static IEnumerable<(string Sentence, string Source)> Pairs(IEnumerable<string> sentences)
    {
        foreach (var s in sentences)
        {
            yield return new ValueTuple<string, string>(s, string.Empty);
        }
    }

    private static bool IsNegated(HashSet<string> tokens, HashSet<string> neg)
    {
        // Negation is judged per sentence, not per clause: any marker anywhere, even one unrelated
        // to the X–Y link, marks the whole sentence as denying.
        if (tokens.Overlaps(neg)) return true;
        // contraction forms ("doesn't", "can't", "won't")
        foreach (var t in tokens)
        {
            // Apostrophes survive tokenizing, so "doesn't" stays one token and is caught here even
            // when the marker list omits it. A typographic apostrophe splits the word and is not
            // caught.
            if (t.EndsWith("n't", StringComparison.Ordinal)) return true;
        }

        return false;
    }

    private static HashSet<string> ToSet(IReadOnlyCollection<string> items)
    {
        // Blank entries are dropped and the rest are trimmed and lowercased. An empty variant
        // collection therefore yields an empty set, which no sentence can overlap.
        var h = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var it in items)
        {
            if (string.IsNullOrWhiteSpace(it)) continue;
            h.Add(it.Trim().ToLowerInvariant());
        }

        return h;
    }

    private static HashSet<string> Tokenize(string sentence)
    {
        var h = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sb = new StringBuilder();
        foreach (var c in sentence)
        {
            // Tokens are lowercased maximal runs of letters, digits and straight apostrophes.
            // "X-ray causes" gives {"x", "ray", "causes"}.
            if (char.IsLetterOrDigit(c) || c == '\'') sb.Append(char.ToLowerInvariant(c));
            else if (sb.Length > 0) { h.Add(sb.ToString()); sb.Clear(); }
        }

        // Flushes the final token when the sentence does not end in a separator.
        if (sb.Length > 0) h.Add(sb.ToString());
        return h;
    }


    /// <summary>
    /// The evidence sentence a polarity verdict rests on, with its source.
    /// </summary>
    public sealed record Evidence(string Sentence, string Source);

    public sealed record Verdict(int Affirm, int Deny, Evidence? AffirmExample, Evidence? DenyExample)
    {
        /// <summary>≥1 affirming, 0 denying.</summary>
        public bool Affirmed => Affirm > 0 && Deny == 0;
        /// <summary>≥1 denying, 0 affirming.</summary>
        public bool Denied => Deny > 0 && Affirm == 0;
        /// <summary>Both polarities present. Honestly ambiguous.</summary>
        public bool Mixed => Affirm > 0 && Deny > 0;
        /// <summary>No co-mention evidence at all.</summary>
        public bool Empty => Affirm == 0 && Deny == 0;
    }
}
