using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Compose.Forms;

/// <summary>
/// Verse composition (Ω7): fill a <see cref="VerseStructure"/>'s line-length template with words
/// assembled by a beam search over the learned bigram lexicon — THE ORACLE AS A CHISEL.
///
/// Each line is searched against a syllable budget: start from words that continue the thread
/// (topic words and their strongest successors, then successors of the tail the previous line
/// ended on, then the most-experienced words), and grow the most oracle-<b>surprising</b> chains
/// that fit the budget <b>exactly</b>. Oracle surprisingness (<c>log(1 + bigram count)</c>) is the
/// selection pressure that carves the learner's habits into verse. Syllable counting is delegated
/// to the language, so a line that misses its budget is REJECTED rather than emitted — better
/// silence than a line that scans wrong. Lines never repeat within a verse, no bigram is reused,
/// and composition fails gracefully (null) when the lexicon can't carve a full verse.
/// </summary>
public static class VerseComposer
{
    /// <summary>Immutable named bundle of the three substrate players used to compose a verse.</summary>
    /// <param name="Vocab">Learned vocabulary — id→surface and per-token operator class.</param>
    /// <param name="Oracle">Learned bigram lexicon — drives both successor choice and surprisingness.</param>
    /// <param name="Language">Engine language — used for syllable counting only.</param>
    public sealed record Context(Vocab.Vocab Vocab, NgramOracle Oracle, ILanguage Language);

    /// <summary>Beam width — partial lines kept alive per depth.</summary>
    private const int BeamWidth = 32;

    /// <summary>Hard cap on words per line (also hard-capped by the syllable budget).</summary>
    private const int MaxWordsPerLine = 12;

    /// <summary>How many surprising successors a beam state expands per step.</summary>
    private const int SuccessorFanout = 10;

    /// <summary>
    /// Compose a topic-coherent verse that fills <paramref name="verse"/>'s line-length template,
    /// or null when the oracle can't carve a full verse. Each line is a rhythm-bounded beam
    /// search (budget = the line's syllable count); the highest CONTENT-DENSE completion whose key
    /// differs from earlier lines (and whose bigrams aren't already used) becomes the next line,
    /// with its tail handed to the next line's start candidates.
    /// </summary>
    /// <param name="ctx">The oracle/vocab/language triple (see <see cref="Context"/>).</param>
    /// <param name="verse">Verse template — lines' syllable budgets.</param>
    /// <param name="topicTokens">Topic token ids; the strongest carver of start candidates and of the final-score bonus.</param>
    /// <returns>One line per template entry, first word capitalised; null if any line cannot be carved.</returns>
    public static IReadOnlyList<string>? Compose(Context ctx, VerseStructure verse,
        IReadOnlyList<TokenId> topicTokens)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(verse);
        ArgumentNullException.ThrowIfNull(topicTokens);

        // The index is rebuilt on every call, so oracle changes made between calls are seen. An
        // oracle with no bigrams cannot grow any line, so the call returns null at once.
        var successors = BuildSuccessorIndex(ctx.Oracle);
        if (successors.Count == 0)
        {
            return null;
        }
        // Only surface ids are kept. Topic tokens sharing a surface collapse to one entry.
        var topicIds = new HashSet<uint>();
        foreach (var t in topicTokens)
        {
            topicIds.Add(t.SurfaceId);
        }

        var lines = new List<string>(verse.LineCount);
        var usedLines = new HashSet<string>(StringComparer.Ordinal);
        var usedBigrams = new HashSet<(uint, uint)>();
        uint? previousTail = null;

        foreach (var budget in verse.SyllablesPerLine)
        {
            var starts = StartCandidates(ctx, successors, topicIds, previousTail);
            var line = ComposeLine(ctx, successors, topicIds, starts, budget, usedLines, usedBigrams);
            // A single uncarvable line fails the whole verse. Partial verses are never returned.
            if (line is null)
            {
                return null;
            }
            usedLines.Add(line.Value.Key);
            // Only transitions within a line are recorded. The bigram across a line boundary, from
            // the previous tail to the next start, is not marked used.
            for (var i = 1; i < line.Value.Tokens.Count; i++)
            {
                usedBigrams.Add((line.Value.Tokens[i - 1], line.Value.Tokens[i]));
            }
            lines.Add(line.Value.Rendered);
            // Passing the tail forward lets the next line start from that word's strongest
            // successors.
            previousTail = line.Value.Tail;
        }
        return lines;
    }

    /// <summary>One finished line: display text, comparison key, last token id (next line's tail), and the word-id chain.</summary>
    private readonly record struct ComposedLine(string Rendered, string Key, uint Tail, IReadOnlyList<uint> Tokens);

    /// <summary>A partial or complete line in the beam: word-id chain, syllables so far, accumulated score.</summary>
    private sealed record State(List<uint> Tokens, int Syllables, double Score);

    /// <summary>
    /// Beam search for ONE line: find a word sequence that scans to <paramref name="budget"/>
    /// syllables EXACTLY (overflow is rejected — the defining rule), sounds surprising to the
    /// oracle, and whose key isn't already used. Only lines that end on a content word and are
    /// CONTENT-DENSE (majority content words) count as complete — a line of function words
    /// maximises oracle mass precisely because "the" is everywhere. Complete lines are ranked by
    /// total score (surprisingness + topic bonus). Returns the best fresh candidate, or null if
    /// none scans and stays unused.
    /// </summary>
    private static ComposedLine? ComposeLine(Context ctx,
        Dictionary<uint, List<(uint Id, ulong Count)>> successors, HashSet<uint> topicIds,
        IReadOnlyList<uint> starts, int budget, HashSet<string> usedLines,
        HashSet<(uint, uint)> usedBigrams)
    {
        var complete = new List<State>();
        var beam = new List<State>(BeamWidth);

        void Admit(State s)
        {
            var tail = s.Tokens[^1];
            // A state that hits the budget exactly is never expanded further, even when it fails
            // the content checks, because any further word would overflow.
            if (s.Syllables == budget)
            {
                // Both the last word and the majority must be content words. A line that fills the
                // budget with function words is discarded, not kept for extension.
                if (IsContentClass(ctx.Vocab.Class(tail)) && HasContentDensity(ctx, s))
                {
                    complete.Add(s);
                }
            }
            else if (s.Syllables < budget && s.Tokens.Count < MaxWordsPerLine)
            {
                beam.Add(s);
            }
        }

        foreach (var id in starts)
        {
            if (!IsUsableToken(ctx, id))
            {
                continue;
            }
            var syl = TokenSyllables(ctx, id);
            // Words the language counts as zero syllables would stretch a line without spending
            // budget, so they are never used.
            if (syl == 0 || syl > budget)
            {
                continue;
            }
            // The start word earns only its content bonus. Surprisingness is counted per
            // transition, and a lone start has none.
            Admit(new State([id], syl, ContentBonus(ctx, id)));
        }

        // Each pass adds one word, and no state is admitted at MaxWordsPerLine words, so this loop
        // is bounded even when the beam never empties.
        for (var depth = 0; depth < MaxWordsPerLine; depth++)
        {
            if (beam.Count == 0)
            {
                break;
            }
            // Sorting by score before truncating keeps the 32 highest scorers. The sort is not
            // stable, so equal scores may be cut in any order.
            beam.Sort((a, b) => b.Score.CompareTo(a.Score));
            if (beam.Count > BeamWidth)
            {
                beam.RemoveRange(BeamWidth, beam.Count - BeamWidth);
            }
            var frontier = beam;
            beam = new List<State>(BeamWidth);
            foreach (var state in frontier)
            {
                var tail = state.Tokens[^1];
                if (!successors.TryGetValue(tail, out var next))
                {
                    continue;
                }
                var taken = 0;
                foreach (var (id, count) in next)
                {
                    if (taken >= SuccessorFanout)
                    {
                        break;
                    }
                    // Skipping self-loops, bigrams used by earlier lines, bigrams already in this
                    // line, and a third use of the same word keeps the search from cycling in a
                    // loop like "the the" or "a b a b".
                    if (id == tail || !IsUsableToken(ctx, id)
                        || usedBigrams.Contains((tail, id)) || StateContainsBigram(state, tail, id)
                        || TokenOccurrences(state, id) >= 2)
                    {
                        continue;
                    }
                    var syl = TokenSyllables(ctx, id);
                    if (syl == 0)
                    {
                        continue;
                    }
                    // Overflow is pruned here rather than in Admit so that an overshooting word
                    // does not use up one of the fanout slots.
                    var after = state.Syllables + syl;
                    if (after > budget)
                    {
                        continue;
                    }
                    // Fanout counts only successors that pass every filter and fit the budget, so
                    // up to ten usable words are expanded per state even when stronger successors
                    // were rejected first.
                    taken++;
                    var tokens = new List<uint>(state.Tokens) { id };
                    // Oracle surprisingness accumulates; a small genuine bonus for content
                    // words keeps the line's MEANING from being strangled by high-frequency
                    // function words.
                    Admit(new State(tokens, after,
                        state.Score + Math.Log(1 + count) + ContentBonus(ctx, id)));
                }
            }
        }

        if (complete.Count == 0)
        {
            return null;
        }
        // The topic bonus is applied only when ranking finished lines, not inside the beam, so the
        // beam keeps surprising chains that reach the topic late instead of favouring early topic
        // hits.
        complete.Sort((a, b) =>
        {
            var ka = a.Score + TopicBonus(a, topicIds);
            var kb = b.Score + TopicBonus(b, topicIds);
            return kb.CompareTo(ka);
        });
        foreach (var state in complete)
        {
            var words = state.Tokens.Select(t => ctx.Vocab.Surface(t)).ToList();
            var raw = string.Join(' ', words);
            // Comparison uses the lowercase-joined key rather than the rendered text, so a line
            // that differs from an earlier one only by capitalisation of its first letter still
            // counts as a repeat.
            if (usedLines.Contains(raw))
            {
                continue;
            }
            // raw is never empty here: every start and successor passed IsUsableToken, which
            // rejects empty surfaces, so raw[0] exists.
            var rendered = char.ToUpperInvariant(raw[0]) + raw[1..];
            return new ComposedLine(rendered, raw, state.Tokens[^1], state.Tokens);
        }
        return null;
    }

    /// <summary>Content-dense = at least half of the words are CONTENT classes.</summary>
    private static bool HasContentDensity(Context ctx, State s)
    {
        var content = 0;
        foreach (var t in s.Tokens)
        {
            if (IsContentClass(ctx.Vocab.Class(t)))
            {
                content++;
            }
        }
        // Integer form of "at least half": 3 content words out of 5 passes (6 >= 5), 2 out of 5
        // fails (4 < 5), and 1 out of 2 passes, so ties go to density.
        return content * 2 >= s.Tokens.Count;
    }

    /// <summary>Flat bonus for content-class tokens — small enough that oracle surprisingness
    /// still dominates, big enough to break the tie in favour of meaning-carrying words.</summary>
    private static double ContentBonus(Context ctx, uint id) =>
        IsContentClass(ctx.Vocab.Class(id)) ? 1.0 : 0;

    /// <summary>Flat score bonus for the topic tokens — a beam that includes the topic outruns an
    /// equally surprising beam that drifted off it.</summary>
    private static double TopicBonus(State s, HashSet<uint> topicIds) =>
        s.Tokens.Any(topicIds.Contains) ? 2.0 : 0;

    /// <summary>True when the partial line already contains the transition <c>a→b</c>.</summary>
    private static bool StateContainsBigram(State s, uint a, uint b)
    {
        for (var i = 1; i < s.Tokens.Count; i++)
        {
            if (s.Tokens[i - 1] == a && s.Tokens[i] == b)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Occurrences of <paramref name="id"/> within a partial line (repetition is usually a rut).</summary>
    private static int TokenOccurrences(State s, uint id)
    {
        var count = 0;
        foreach (var t in s.Tokens)
        {
            if (t == id)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Verse words must READ as words: any character outside letters/space — apostrophes,
    /// hyphens, digits, or glyph fallbacks (♪ ✨) — disqualifies the token. Multi-letter words
    /// are verse material; a single-letter token must be a function word (<c>Det</c>/<c>Pron</c>).
    /// </summary>
    internal static bool IsUsableToken(Context ctx, uint id)
    {
        var text = ctx.Vocab.Surface(id);
        if (text.Length == 0)
        {
            return false;
        }
        foreach (var c in text)
        {
            // The space is allowed because one token's surface may hold several words, which
            // TokenSyllables counts word by word.
            if (!char.IsLetter(c) && c != ' ')
            {
                return false;
            }
        }
        // Multi-letter words are always verse material; single-letter must be a bare function word.
        if (text.Length >= 2)
        {
            return true;
        }
        var cls = ctx.Vocab.Class(id);
        // Single letters that are not Det or Pron, such as stray initials, are rejected even
        // though they are letters.
        return cls is OpClass.Det or OpClass.Pron;
    }

    /// <summary>Search start candidates in priority order, deduplicated.</summary>
    private static List<uint> StartCandidates(Context ctx,
        Dictionary<uint, List<(uint Id, ulong Count)>> successors, HashSet<uint> topicIds,
        uint? previousTail)
    {
        var starts = new List<uint>();
        var seen = new HashSet<uint>();
        void Add(uint id)
        {
            if (!IsUsableToken(ctx, id))
            {
                return;
            }
            if (TokenSyllables(ctx, id) == 0)
            {
                return;
            }
            if (seen.Add(id))
            {
                starts.Add(id);
            }
        }
        // Start order follows the priority here, so topic words and their successors come before
        // tail successors. HashSet iteration order of the topic ids is not guaranteed to match the
        // order of the input list.
        foreach (var id in topicIds)
        {
            Add(id);
            // Also introduce the topic's high-confidence SUCCESSORS as starts — "river" alone
            // yields nothing, but "in the river" (river's strongest successors) sits squarely
            // in its lexicon even when no preceding word is topic-specific.
            if (successors.TryGetValue(id, out var tracks))
            {
                foreach (var (track, _) in tracks.Take(6))
                {
                    Add(track);
                }
            }
        }
        if (previousTail is { } tail)
        {
            // The beam searches FORWARD, so a line can only grow off the PREVIOUS line's tail —
            // admit the tail's own top successors as starts too, or the thread dies at every
            // line boundary.
            if (successors.TryGetValue(tail, out var tailTracks))
            {
                foreach (var (track, _) in tailTracks.Take(6))
                {
                    Add(track);
                }
            }
        }
        // The fallback runs only when topic and tail gave nothing usable. Those words are ranked
        // by the total count of their outgoing bigrams, so a word seen only as a successor is
        // never picked.
        if (starts.Count == 0)
        {
            // Last resort: the lexicon's most-experienced words, restricted to content words.
            foreach (var kv in successors.OrderByDescending(kv => kv.Value.Aggregate(0UL, (s, x) => s + x.Count)).Take(8))
            {
                var id = kv.Key;
                if (IsContentClass(ctx.Vocab.Class(id)))
                {
                    Add(id);
                }
            }
        }
        return starts;
    }

    /// <summary>
    /// Successor index: id → successors ordered by DESCENDING count, id ascending on ties (so a
    /// beam's expansion is deterministic). Built once per Compose call.
    /// </summary>
    private static Dictionary<uint, List<(uint Id, ulong Count)>> BuildSuccessorIndex(
        NgramOracle oracle)
    {
        var index = new Dictionary<uint, List<(uint Id, ulong Count)>>();
        foreach (var ((a, b), count) in oracle.Bigrams)
        {
            if (!index.TryGetValue(a, out var list))
            {
                list = new List<(uint Id, ulong Count)>();
                index[a] = list;
            }
            list.Add((b, count));
        }
        foreach (var list in index.Values)
        {
            list.Sort((x, y) =>
            {
                var byCount = y.Count.CompareTo(x.Count);
                // The id tie-break makes successor order, and so which words fill the fanout,
                // identical across runs for the same oracle.
                return byCount != 0 ? byCount : x.Id.CompareTo(y.Id);
            });
        }
        return index;
    }

    /// <summary>Sum of per-word syllable counts for a (possibly multi-word) token's surface.</summary>
    private static int TokenSyllables(Context ctx, uint id)
    {
        var text = ctx.Vocab.Surface(id);
        if (text.Length == 0)
        {
            return 0;
        }
        var total = 0;
        // RemoveEmptyEntries keeps doubled or edge spaces from sending empty words to the syllable
        // counter.
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            total += ctx.Language.CountSyllables(word);
        }
        return total;
    }

    /// <summary>True for operator classes that carve a line's meaning (vs. connective tissue).</summary>
    private static bool IsContentClass(OpClass cls) =>
        cls is OpClass.CommonNoun or OpClass.Verb or OpClass.Modifier or OpClass.Quantifier
            or OpClass.Temporal or OpClass.Locative;
}
