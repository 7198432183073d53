using System.Text;
using Brabevex.Engine.Compare;
using Brabevex.Engine.Grammar.DependencyParser;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Reason.Thinking;

/// <summary>
/// Detects a causal-explanation question and extracts its phenomenon, the noun-phrase modifiers
/// the question names, and the qualifier words that follow the phenomenon. The question is
/// recognised by the language's causal prefixes. The phenomenon comes from the dependency parse's
/// subject, else from the longest run of words matching a computed compound, and may be widened
/// to a loaded article subject.
/// </summary>
public static class CausalExtractor
{
    /// <summary>The large-structure references the extractor reads — all already in the engine's graph.</summary>
    /// <param name="Vocab">The closed vocab — operator classes and id lookups.</param>
    /// <param name="Compounds">The computed-compound store — multi-word phenomena resolve to their compound id.</param>
    /// <param name="Articles">The loaded articles — a longer article subject matched word-wise is the tighter head.</param>
    /// <param name="NgramOracle">The optional self-supervised model — may help resolve a word to a compound by affix.</param>
    public sealed record Context(Vocab.Vocab Vocab, CompoundStore Compounds, ArticleStore Articles, NgramOracle? NgramOracle);

    /// <summary>The extractor's output: the phenomenon, the noun-phrase modifiers, and the qualifier tail.</summary>
    /// <param name="Subject">The phenomenon — the parsed subject, else the longest word run matching a computed compound.</param>
    /// <param name="Related">The capitalised words of the question, other than the phenomenon, resolved to a compound or a known word.</param>
    /// <param name="Qualifier">The words of four or more letters after the phenomenon.</param>
    public sealed record Result(string Subject, IReadOnlyList<string> Related, IReadOnlyList<string> Qualifier);

    /// <summary>
    /// Detects a causal-explanation question and extracts the phenomenon. Returns <c>null</c> when the prompt
    /// is not a causal question, since the caller then takes the ordinary path.
    /// </summary>
    /// <param name="ctx">The vocab, compound, and article references and the optional oracle.</param>
    /// <param name="language">The language supplying causal prefixes, word splitting and pronoun tests.</param>
    /// <param name="prompt">The raw user prompt.</param>
    /// <returns>The extracted phenomenon, or <c>null</c> when the prompt is not a causal question.</returns>
    /// <exception cref="ArgumentNullException">Any argument is null.</exception>
    public static Result? Extract(Context ctx, ILanguage language, string prompt)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(prompt);
        string trimmed = language.TrimSentenceTerminators(prompt.Trim());
        string lower = trimmed.ToLowerInvariant();
        string rest = string.Empty;
        foreach (string prefix in language.CausalQuestionPrefixes)
        {
            if (lower.StartsWith(prefix, StringComparison.Ordinal))
            {
                // Prefixes are tested in the language's order against the lowercased text, and the
                // first one that matches wins. A prompt that is exactly a prefix leaves rest empty
                // and is treated as not causal.
                rest = lower[prefix.Length..];
                break;
            }
        }

        if (rest.Length == 0)
        {
            return null; // not a causal question — take the ordinary path
        }

        // Tokens with no letter or digit, such as a lone dash, are dropped here. That way they
        // never count as content, qualifier or agent words.
        string[] tokens = [.. rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(static t => t.Any(char.IsLetterOrDigit))];
        if (tokens.Length == 0)
        {
            return null;
        }

        // The personal-agent test runs on the raw body before any phenomenon search. This means
        // "how do I …" returns null even when a compound follows.
        if (IsAgentiveHowToBody(language, tokens))
        {
            return null;
        }

        // The phenomenon starts at the first content token following the causal prefix. Leading
        // closed-class words are skipped so a run of function words does not become the phenomenon.
        int contentStart = 0;
        for (int ct = 0; ct < tokens.Length; ct++)
        {
            if (!IsFunctionWord(ctx.Vocab, tokens[ct]))
            {
                contentStart = ct;
                break;
            }

            // When every token is a function word, the start is the last token, so the one-word
            // lookup below still gets a single candidate.
            if (ct == tokens.Length - 1)
            {
                contentStart = ct; // an all-function-word run: no content token — fall back below
            }
        }

        string phenomenon = string.Empty;
        int consumedThrough = 0;

        // The dependency parse's noun-phrase subject, when there is one, is the phenomenon as one
        // unit; when the parse yields no subject, the window-and-compound path below answers.
        string? parsed = ParseSubject(language, trimmed);
        if (parsed is not null)
        {
            phenomenon = parsed;
            // The match is searched from the end of the token list, so a repeated word counts at
            // its last occurrence. With a parsed subject "greenhouse effect" and tokens [the,
            // greenhouse, effect, works], the result is 3 and the qualifier is [works].
            consumedThrough = ConsumedThrough(tokens, contentStart, parsed);
        }

        // Otherwise the longest whole-word run from contentStart (up to four words) that matches a
        // computed compound of content-classed words becomes the phenomenon; a single token only
        // needs to be a known vocab word or a loaded compound.
        for (int run = Math.Min(4, tokens.Length - contentStart); run >= 1 && phenomenon.Length == 0; run--)
        {
            // With tokens [does, the, greenhouse, effect, warm, oceans] and contentStart 2, the
            // window starts at min(4, 4) = 4 words. It shrinks to "greenhouse effect" at run 2,
            // and a match there ends the loop through the phenomenon-length condition.
            string candidate = string.Join(' ', tokens, contentStart, run);
            if (run == 1)
            {
                if (!ctx.Vocab.TryGetId(candidate, out _) && ctx.Compounds.TryLookup(candidate) is null)
                {
                    continue;
                }

                phenomenon = candidate;
                consumedThrough = contentStart + 1;
                // Setting the phenomenon ends the loop, because the loop condition requires an
                // empty phenomenon.
                continue;
            }

            // Multi-word runs must be a loaded compound whose vocab-known members are all
            // content-classed. This keeps a phrase like "the effect" from qualifying.
            if (ctx.Compounds.TryLookup(candidate) is not null && IsContentClassCompound(ctx.Vocab, candidate))
            {
                phenomenon = candidate;
                consumedThrough = contentStart + run;
            }
        }

        if (phenomenon.Length == 0)
        {
            return null;
        }

        // This is checked again on the chosen phenomenon, because the body test only looks past
        // leading articles. A parsed subject such as "you" would otherwise pass.
        if (IsPersonalHowToAgent(language, phenomenon))
        {
            // «how do I X» / «how can you X» — a personal or agentive how-question; its answer is
            // advice for an actor rather than a topic packet, so the query is not causal here.
            return null;
        }

        // The original-cased words after the causal prefix.
        string subjectRegion = trimmed;
        foreach (string prefix in language.CausalQuestionPrefixes)
        {
            if (lower.StartsWith(prefix, StringComparison.Ordinal))
            {
                // The slice uses the prefix length found on the lowercased text, so the words
                // after the prefix keep their original casing for the capitalisation tests below.
                subjectRegion = trimmed[prefix.Length..];
                break;
            }
        }

        string[] subjectTokens = subjectRegion.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The phenomenon's first word is what locates it among the original-cased tokens.
        string lastWord = phenomenon.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        int phenomenonIndex = -1;
        for (int i = 0; i < subjectTokens.Length; i++)
        {
            if (string.Equals(CleanWord(subjectTokens[i]), lastWord, StringComparison.OrdinalIgnoreCase))
            {
                phenomenonIndex = i;
                break;
            }
        }

        // Widened head: the phenomenon's word followed by a run of capitalised words becomes the
        // phenomenon when a loaded article's subject matches that whole phrase.
        if (phenomenonIndex >= 0)
        {
            int furthest = phenomenonIndex + 1;
            for (int i = phenomenonIndex + 1; i < subjectTokens.Length; i++)
            {
                string probe = CleanWord(subjectTokens[i]);
                // The widening stops at the first word that is shorter than two characters or does
                // not start with an ASCII capital. Non-ASCII capitals therefore never extend the
                // head.
                if (probe.Length < 2 || !char.IsAsciiLetterUpper(probe[0]))
                {
                    break;
                }

                furthest = i + 1;
            }

            // Widening is attempted only when at least one capitalised word follows.
            if (furthest > phenomenonIndex + 1)
            {
                List<string> window = new(furthest - phenomenonIndex);
                for (int i = phenomenonIndex; i < furthest; i++)
                {
                    string cleaned = CleanWord(subjectTokens[i]);
                    if (cleaned.Length > 0)
                    {
                        window.Add(cleaned);
                    }
                }

                string phrase = string.Join(' ', window);
                string phraseLower = phrase.ToLowerInvariant();
                // The widened phrase replaces the phenomenon only when some article subject
                // matches it. Otherwise the earlier phenomenon and consumedThrough stand.
                if (ArticleSubjectMatches(ctx, phrase, phraseLower))
                {
                    phenomenon = phraseLower;
                    // consumedThrough becomes contentStart plus the window width. For example,
                    // "Mars Rover" found at contentStart 1 gives 3.
                    consumedThrough = contentStart + (furthest - phenomenonIndex);
                }
            }
        }

        string afterPhenomenon = trimmed;
        foreach (string prefix in language.CausalQuestionPrefixes)
        {
            if (lower.StartsWith(prefix, StringComparison.Ordinal))
            {
                afterPhenomenon = trimmed[prefix.Length..];
                break;
            }
        }

        HashSet<string> phenomenonWords = new(StringComparer.Ordinal);
        foreach (string word in phenomenon.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            phenomenonWords.Add(word.ToLowerInvariant());
        }

        // The noun-phrase modifiers: each capitalised word of four or more letters that is not part
        // of the phenomenon, resolved to a compound's display (directly, else by affix through the
        // reasoner keys), else kept as itself when the vocab knows it. Duplicates are dropped.
        List<string> related = [];
        foreach (string token in afterPhenomenon.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string word = CleanWord(token);
            if (word.Length < 4 || !char.IsAsciiLetterUpper(word[0]))
            {
                continue;
            }

            string lowerTok = word.ToLowerInvariant();
            // A word is skipped when it equals the whole phenomenon or any single word of it. This
            // keeps widened or multi-word heads out of the modifiers.
            if (lowerTok == phenomenon || phenomenonWords.Contains(lowerTok))
            {
                continue;
            }

            bool added = false;
            // The resolution order is: direct compound display, then affix resolution, then the
            // bare vocab word. Each step runs only when the earlier ones added nothing, and
            // duplicates are compared case-insensitively.
            if (ctx.Compounds.TryLookup(lowerTok) is uint compoundId
                && ctx.Compounds.Get(compoundId) is { } entry
                && !related.Contains(entry.Display, StringComparer.OrdinalIgnoreCase))
            {
                related.Add(entry.Display);
                added = true;
            }

            if (!added
                && ReasonerKeys.ResolveCompoundByAffix(lowerTok, ctx.Compounds, ctx.Articles, ctx.NgramOracle) is TokenId affixId
                && ctx.Compounds.Get(affixId.SurfaceId) is { } affixEntry
                && !related.Contains(affixEntry.Display, StringComparer.OrdinalIgnoreCase))
            {
                related.Add(affixEntry.Display);
                added = true;
            }

            // A word that is unknown both as a compound and in the vocab is dropped silently.
            if (!added && ctx.Vocab.TryGetId(lowerTok, out _) && !related.Contains(lowerTok, StringComparer.OrdinalIgnoreCase))
            {
                related.Add(lowerTok);
            }
        }

        // The qualifier is taken from the lowercased tokens after the consumed span. Its length
        // test counts every character, punctuation included.
        List<string> qualifier = [.. tokens.Skip(consumedThrough).Where(static t => t.Length >= 4)];
        return new Result(phenomenon, related, qualifier);
    }

    /// <summary>
    /// The phenomenon as one dependency unit: the parse's root (the word without a governor), its
    /// nsubj child — else, in a copular clause, its compound child — else the first nsubj word of
    /// the utterance, and the subtree under that subject in utterance order, determiners and
    /// punctuation left out.
    /// </summary>
    /// <remarks><c>null</c> when the parse produces no subject — the window-and-compound path then answers.</remarks>
    private static string? ParseSubject(ILanguage language, string trimmed)
    {
        IReadOnlyList<string> words = language.SplitWords(trimmed);
        if (words.Count == 0)
        {
            return null;
        }

        DependencyTree tree = new(DependencyPipeline.Parse(words));
        int root = 0;
        // Tree indices run from 1 to Count, and a head of 0 marks the root. Only the first such
        // word is taken.
        for (int i = 1; i <= tree.Count; i++)
        {
            if (tree.HeadOf(i) == 0)
            {
                root = i;
                break;
            }
        }

        if (root == 0)
        {
            return null;
        }

        int? head = tree.FirstChild(root, "nsubj");
        // In a copular clause the root is typically the predicate, so a compound child stands in
        // for a missing nsubj.
        if (head is null && tree.Children(root).Any(static c => c.Item2 == "cop"))
        {
            head = tree.FirstChild(root, "compound");
        }

        if (head is null)
        {
            // As a last resort, the first nsubj anywhere in the utterance is used, even one not
            // attached to the root.
            for (int i = 1; i <= tree.Count; i++)
            {
                if (tree.RelationOf(i) == "nsubj")
                {
                    head = i;
                    break;
                }
            }
        }

        if (head is not int subjectHead)
        {
            return null;
        }

        List<int> subtree = [subjectHead];
        CollectSubtree(tree, subjectHead, subtree);
        // The depth-first walk yields parent-before-child order, so sorting the indices restores
        // utterance order before joining.
        subtree.Sort();
        List<string> parts = new(subtree.Count);
        foreach (int index in subtree)
        {
            string relation = tree.RelationOf(index);
            // The subject head itself is always kept, even when it is a determiner or punctuation,
            // so the result is never empty for a found head.
            if (relation is "det" or "punct" && index != subjectHead)
            {
                continue;
            }

            // An adjective placed after its head (a higher index than its governor) is left out of
            // the phenomenon.
            if (index != subjectHead && relation == "amod" && index > tree.HeadOf(index))
            {
                continue; // an adjective after its head is left out
            }

            parts.Add(tree.Surface(index));
        }

        return parts.Count == 0 ? null : string.Join(' ', parts);
    }

    /// <summary>Depth-first subtree collection — children carry their relation, the walk keeps only the index.</summary>
    private static void CollectSubtree(DependencyTree tree, int head, List<int> acc)
    {
        foreach ((int index, _) in tree.Children(head))
        {
            acc.Add(index);
            CollectSubtree(tree, index, acc);
        }
    }

    /// <summary>
    /// One past the last token matching the last word of <paramref name="subject"/> — the tokens after it
    /// carry the question's qualifier tail. <paramref name="start"/> when no token matches.
    /// </summary>
    private static int ConsumedThrough(string[] tokens, int start, string subject)
    {
        string[] parts = subject.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The subject is non-empty here, because ParseSubject returns null rather than an empty
        // string.
        string last = parts[parts.Length - 1];
        for (int i = tokens.Length - 1; i >= 0; i--)
        {
            if (string.Equals(CleanWord(tokens[i]), last, StringComparison.OrdinalIgnoreCase))
            {
                return i + 1;
            }
        }

        return start;
    }

    /// <summary>Closed-class function words are skipped when picking the phenomenon token.</summary>
    /// <remarks>A word the vocab does not know counts as a content token, so only a vocab-admitted closed-class word is skipped.</remarks>
    private static bool IsFunctionWord(Vocab.Vocab vocab, string token)
    {
        if (!vocab.TryGetId(token, out uint id))
        {
            // An unknown word counts as content, so the phenomenon search can start on a word the
            // vocab has never seen.
            return false; // a word the vocab does not know is a content token
        }

        OpClass cls = vocab.Class(id);
        // Nouns, verbs, adjectives, adverbs and any other class count as content. Only these
        // closed classes are skipped.
        return cls is OpClass.Det or OpClass.Pron or OpClass.Aux or OpClass.Prep or OpClass.Conj or OpClass.Particle or OpClass.Pron;
    }

    /// <summary>
    /// A question body whose first word past any leading articles is a personal agent
    /// ("how do I …", "why does the user …") — the same agentive shape as the bare-pronoun head.
    /// </summary>
    private static bool IsAgentiveHowToBody(ILanguage language, string[] tokens)
    {
        for (int i = 0; i < tokens.Length; i++)
        {
            string lower = tokens[i].ToLowerInvariant();
            // The article list is fixed English words here, not taken from the language. An
            // all-article body returns false.
            if (lower is not ("the" or "a" or "an"))
            {
                return IsPersonalHowToAgent(language, lower);
            }
        }

        return false;
    }

    /// <summary>A first-person subject pronoun or an agent word ("you", "one", "we", "us", "me", "someone", "anybody", "somebody", "anyone") — the answer to such a how-question is agentive advice, not a topic packet.</summary>
    private static bool IsPersonalHowToAgent(ILanguage language, string token)
    {
        string lower = token.Trim().ToLowerInvariant();
        // Agent words beyond the first-person pronouns come from this fixed list, compared after
        // trimming and lowercasing.
        return lower.Length != 0 && (language.IsFirstPersonSubjectPronoun(lower) || lower is "you" or "one" or "we" or "us" or "me" or "someone" or "anybody" or "somebody" or "anyone");
    }

    /// <summary>
    /// A recognised compound is a valid phenomenon only when every vocab-known member is content-classed;
    /// a member the vocab does not know is allowed.
    /// </summary>
    private static bool IsContentClassCompound(Vocab.Vocab vocab, string surface)
    {
        foreach (string part in surface.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string lower = part.ToLowerInvariant();
            if (!vocab.TryGetId(lower, out uint id))
            {
                continue;
            }

            OpClass cls = vocab.Class(id);
            if (cls is not (OpClass.CommonNoun or OpClass.Adverb or OpClass.Adjective))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>The phrase is backed when any loaded article's subject display matches it. Case-insensitive; also compares the display's lowercase form.</summary>
    private static bool ArticleSubjectMatches(Context ctx, string phrase, string phraseLower)
    {
        foreach (Article article in ctx.Articles.All)
        {
            uint subjectId = article.Subject.SurfaceId;
            // A subject id that is not a compound falls back to the vocab's display for the same
            // id.
            string subjectDisplay = ctx.Compounds.Get(subjectId)?.Display ?? ctx.Vocab.Display(subjectId);
            if (string.Equals(subjectDisplay, phrase, StringComparison.OrdinalIgnoreCase)
                || string.Equals(subjectDisplay.ToLowerInvariant(), phraseLower, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>A token scrubbed to its word characters — punctuation stripped but hyphens kept (compound nouns).</summary>
    private static string CleanWord(string token)
    {
        StringBuilder sb = new(token.Length);
        foreach (char c in token)
        {
            // Hyphens survive so hyphenated compound nouns still compare as one word. All other
            // punctuation, and apostrophes, is removed.
            if (char.IsLetterOrDigit(c) || c == '-')
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }
}
