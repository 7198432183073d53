using System.Collections.Generic;
using Brabevex.Engine.Lexicon;
using Brabevex.Engine.Reason.Pipeline;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Language.English;

/// <summary>
/// English-language implementation of <see cref="ILanguage"/>: word-class
/// classification, chunk patterns, question-shape detectors, subordinator and
/// pronoun tables, and the English surface texts the engine replies with.
/// </summary>
public sealed partial class English : ILanguage
{
    /// <inheritdoc />
    public Brabevex.Engine.Tokens.OpClass Classify(string surface)
    {
        // Classification works on the exact surface, and the closed-class cases are lower-case, so
        // "The" does not match "the" here.
        System.ArgumentNullException.ThrowIfNull(surface);

        // Closed-class fast path. Function words — determiners,
        // prepositions, copula/modal auxiliaries, coordinating and
        // subordinating conjunctions, pronouns, possessives and sentence
        // punctuation — are a fixed set with exactly one class each.
        switch (surface)
        {
            case "a":
            case "an":
            case "the":
            case "this":
            case "that":
            case "these":
            case "those":
                return Brabevex.Engine.Tokens.OpClass.Det;
            case "of":
            case "to":
            case "in":
            case "on":
            case "at":
            case "by":
            case "for":
            case "with":
            case "from":
            case "into":
            case "onto":
            case "over":
            case "under":
            case "above":
            case "below":
            case "between":
            case "among":
            case "through":
            case "during":
            case "without":
            case "within":
            case "against":
            case "across":
            case "after":
            case "before":
            case "behind":
            case "beneath":
            case "beside":
            case "beyond":
                return Brabevex.Engine.Tokens.OpClass.Prep;
            case "is":
            case "was":
            case "are":
            case "were":
            case "be":
            case "been":
            case "being":
            case "has":
            case "have":
            case "had":
            case "do":
            case "does":
            case "did":
            case "can":
            case "could":
            case "will":
            case "would":
            case "shall":
            case "should":
            case "may":
            case "might":
            case "must":
            case "ought":
            case "am":
                return Brabevex.Engine.Tokens.OpClass.Aux;
            case "and":
            case "or":
            case "but":
            case "nor":
            case "so":
            case "yet":
                return Brabevex.Engine.Tokens.OpClass.Conj;
            case "because":
            case "although":
            case "though":
            case "whereas":
            case "unless":
            case "while":
            case "if":
            case "when":
                return Brabevex.Engine.Tokens.OpClass.SubordConj;
            case "i":
            case "me":
            case "you":
            case "he":
            case "him":
            case "she":
            case "her":
            case "it":
            case "we":
            case "us":
            case "they":
            case "them":
            case "what":
            case "who":
            case "whom":
            case "whose":
            case "which":
            case "where":
            case "why":
            case "how":
            // Indefinite pronouns ("someone"/"everything"/"nobody"/...)
            // behave as pronouns, not as common nouns.
            case "anyone":
            case "anybody":
            case "anything":
            case "someone":
            case "somebody":
            case "something":
            case "everyone":
            case "everybody":
            case "everything":
            case "nobody":
            case "nothing":
            case "oneself":
                return Brabevex.Engine.Tokens.OpClass.Pron;
            case "my":
            case "your":
            case "his":
            case "its":
            case "our":
            case "their":
            case "hers":
            case "ours":
            case "yours":
            case "theirs":
                return Brabevex.Engine.Tokens.OpClass.Poss;
            case "than":
                // "than" after a comparative ("bigger than") — classed as an
                // Adverb (a comparison marker).
                return Brabevex.Engine.Tokens.OpClass.Adverb;
            case ".":
            case "!":
            case "?":
                return Brabevex.Engine.Tokens.OpClass.PunctHard;
            case ",":
            case ";":
            case ":":
            case "-":
            case "—":
                return Brabevex.Engine.Tokens.OpClass.PunctSoft;
        }

        // A bare number ("1940s" is not one, "420,000" is) is a quantity
        // noun, not Unknown.
        if (IsNumeral(surface))
        {
            return Brabevex.Engine.Tokens.OpClass.CommonNoun;
        }

        // The bundled lexicon's class for the surface outranks the
        // compositional rules below.
        OpClass? lexiconClass = Brabevex.Engine.Lexicon.Lexicon.Bundled.ClassOf(surface);
        if (lexiconClass.HasValue)
        {
            return lexiconClass.GetValueOrDefault();
        }

        // A possessive-clitic form ("quantum's", "stocks'") whose stem
        // classifies as a noun, as unknown, or as an adjective is a noun.
        string? possessiveStem = PossessiveCliticStem(surface);
        if (possessiveStem is not null)
        {
            // Recursion terminates because the stem is strictly shorter than the surface; "a's"
            // yields stem "a", which hits the determiner case and so is not turned into a noun.
            OpClass stemClass = Classify(possessiveStem);
            // OpClass values up to ProperNoun count as noun-like or unclassified here, so a
            // reordering of the OpClass enum silently changes which possessive stems become nouns.
            if (stemClass <= OpClass.ProperNoun || stemClass == OpClass.Adjective)
            {
                return OpClass.CommonNoun;
            }
        }

        if (surface.Contains('-'))
        {
            // Hyphen-joined modifier ("carbon-based", "well-known") whose
            // last part is one of the adjectival tails is an adjective.
            int tailStart = surface.LastIndexOf('-') + 1;
            // A trailing hyphen leaves an empty tail, which matches no length case and so is never
            // an adjective; "carbon-based" gives tail "based" at index 7.
            if (IsAdjectivalSuffix(surface.AsSpan(tailStart)))
            {
                return Brabevex.Engine.Tokens.OpClass.Adjective;
            }
        }

        // Inflectional '-s' verb: admitted only when the stripped lemma is a
        // verb in the bundled lexicon; length ≥4 keeps short '-s' words out.
        if (surface.Length >= 4
            && surface.EndsWith('s')
            && LemmatizeVerb(surface, IsVerbPrimaryLemma) is not null)
        {
            return OpClass.Verb;
        }

        // Suffix-rule fallback.
        OpClass bySuffix = ClassifyBySuffix(surface);
        if (bySuffix != OpClass.Unknown)
        {
            return bySuffix;
        }

        return Brabevex.Engine.Tokens.OpClass.Unknown;
    }

    /// <summary>
    /// True when the bundled lexicon classes <paramref name="lemma"/> as a verb.
    /// </summary>
    private static bool IsVerbPrimaryLemma(string lemma)
    {
        OpClass? okOpClass = Brabevex.Engine.Lexicon.Lexicon.Bundled.ClassOf(lemma);

        return okOpClass == OpClass.Verb;
    }

    /// <summary>
    /// The surface without its clitic when <paramref name="surface"/> carries
    /// an ASCII or curly apostrophe possessive ("quantum's", "carriers'"),
    /// else <c>null</c>.
    /// </summary>
    private static string? PossessiveCliticStem(string surface)
    {
        // Three characters is the shortest form that leaves a stem: "x's" gives "x", while a bare
        // "'s" or "s'" is never treated as a possessive.
        if (surface.Length <= 2)
        {
            return null;
        }

        if (surface.EndsWith("'s", System.StringComparison.Ordinal)
            || surface.EndsWith("’s", System.StringComparison.Ordinal))
        {
            return surface[..^2];
        }

        if (surface.EndsWith("s'", System.StringComparison.Ordinal)
            || surface.EndsWith("s’", System.StringComparison.Ordinal))
        {
            // Only the apostrophe is dropped for a plural possessive, so "stocks'" gives "stocks"
            // and the plural stem is then classified on its own.
            return surface[..^1];
        }

        return null;
    }

    /// <summary>
    /// A digit-bearing numeral with digit/separator characters only
    /// ("420,000", "3.14"). A token of separators alone is not a numeral.
    /// </summary>
    private static bool IsNumeral(string surface)
    {
        bool hasDigit = false;
        foreach (char c in surface)
        {
            if (char.IsAsciiDigit(c))
            {
                hasDigit = true;
                continue;
            }

            if (c != ',' && c != '.')
            {
                return false;
            }
        }

        // Separators alone, such as "," or "...", fail here because no digit was seen, and an
        // empty string also returns false.
        return hasDigit;
    }

    /// <summary>
    /// The suffix-rule floor: a likely verb that is not kept as an
    /// adjective is a verb, then a likely adverb is an adverb.
    /// </summary>
    private OpClass ClassifyBySuffix(string surface)
    {
        // The verb test yields to KeepAsAdjective, and only when it does not match is the adverb
        // test tried; swapping the two checks would change which class a word with both suffixes
        // gets.
        if (IsLikelyVerb(surface) && !KeepAsAdjective(surface))
        {
            return OpClass.Verb;
        }

        if (IsLikelyAdverb(surface))
        {
            return OpClass.Adverb;
        }

        return OpClass.Unknown;
    }

    /// <summary>
    /// The closed list of hyphen-compound tails that make the compound an
    /// adjective ("-based", "-known", "-like", ...). Case-sensitive.
    /// </summary>
    private static bool IsAdjectivalSuffix(System.ReadOnlySpan<char> tail)
    {
        switch (tail.Length)
        {
            case 3:
                return tail.SequenceEqual("ish") || tail.SequenceEqual("old");
            case 4:
                return tail.SequenceEqual("born")
                    || tail.SequenceEqual("free")
                    || tail.SequenceEqual("like")
                    || tail.SequenceEqual("long")
                    || tail.SequenceEqual("made")
                    || tail.SequenceEqual("term")
                    || tail.SequenceEqual("wide");
            case 5:
                return tail.SequenceEqual("based")
                    || tail.SequenceEqual("bound")
                    || tail.SequenceEqual("known")
                    || tail.SequenceEqual("named")
                    || tail.SequenceEqual("scale");
            case 6:
                return tail.SequenceEqual("called")
                    || tail.SequenceEqual("ridden");
            case 7:
                return tail.SequenceEqual("looking");
            default:
                return false;
        }
    }

    /// <inheritdoc />
    public bool IsCodeStructureQuery(string prompt)
    {
        System.ArgumentNullException.ThrowIfNull(prompt);
        return ParseCodeStructureQuery(prompt) is not null;
    }

    /// <inheritdoc />
    /// <remarks>
    /// Recognised shapes, checked in order: a calls lead, an implements lead,
    /// a defines lead ("what does X do"), and "where is X defined". The
    /// target symbol is the text after the lead, with trailing punctuation
    /// and surrounding backticks removed.
    /// </remarks>
    public CodeStructureQuery? ParseCodeStructureQuery(string prompt)
    {
        System.ArgumentNullException.ThrowIfNull(prompt);

        // Terminators are trimmed before the prefix tests, so "what calls Foo?" and "what calls
        // Foo" give the same target.
        string trimmed = ((ILanguage)this).TrimSentenceTerminators(prompt.Trim()).Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        // The lower-cased copy is only used for matching; the target is sliced from the trimmed
        // text, which keeps the symbol's original case. This relies on ToLowerInvariant keeping
        // the same length, so prefix offsets line up.
        string lower = trimmed.ToLowerInvariant();

        // The lead groups are tried in a fixed order and the first matching prefix wins, so a
        // prompt matching both a calls lead and a defines lead is always read as Calls.
        foreach (string prefix in CallsPrefixes)
        {
            if (lower.StartsWith(prefix, System.StringComparison.Ordinal))
            {
                string target = NormalizeCodeSymbol(trimmed[prefix.Length..]);
                if (target.Length <= 0)
                {
                    return null;
                }

                return new CodeStructureQuery.Calls(target);
            }
        }

        foreach (string prefix in ImplementsPrefixes)
        {
            if (lower.StartsWith(prefix, System.StringComparison.Ordinal))
            {
                string target = NormalizeCodeSymbol(trimmed[prefix.Length..]);
                if (target.Length <= 0)
                {
                    return null;
                }

                return new CodeStructureQuery.Implements(target);
            }
        }

        foreach (string prefix in DefinesPrefixes)
        {
            if (lower.StartsWith(prefix, System.StringComparison.Ordinal))
            {
                string target = NormalizeCodeSymbol(trimmed[prefix.Length..]);
                if (target.Length <= 0)
                {
                    return null;
                }

                return new CodeStructureQuery.Defines(target);
            }
        }

        // The where-is-defined shape needs both the lead and the tail; when the two overlap on a
        // short prompt, innerLength is zero or negative and the prompt falls through to null.
        if (lower.StartsWith(WhereIsDefinedLead, System.StringComparison.Ordinal) && lower.EndsWith(DefinedTail, System.StringComparison.Ordinal))
        {
            int innerStart = WhereIsDefinedLead.Length;
            // For example, with a lead of length 9, a tail of length 8 and a trimmed length of 20,
            // the inner symbol is 3 characters, starting at index 9.
            int innerLength = trimmed.Length - innerStart - DefinedTail.Length;
            if (innerLength > 0)
            {
                string target = NormalizeCodeSymbol(trimmed[innerStart..(innerStart + innerLength)]);
                if (target.Length <= 0)
                {
                    return null;
                }

                return new CodeStructureQuery.Defines(target);
            }
        }

        return null;
    }

    /// <summary>
    /// Trims the raw symbol text, strips trailing '?', '.', '!' and spaces,
    /// then removes one surrounding pair of backticks. Internal backticks are
    /// left untouched.
    /// </summary>
    private static string NormalizeCodeSymbol(string raw)
    {
        string candidate = raw.Trim().TrimEnd('?', '.', '!', ' ');
        // A lone backtick has length 1 and is kept as it is; only a matching outer pair is
        // stripped, so "`Foo`" gives "Foo".
        if (candidate.Length >= 2 && candidate[0] == '`' && candidate[^1] == '`')
        {
            candidate = candidate[1..^1].Trim();
        }

        return candidate;
    }

    /// <inheritdoc />
    public string CommandNewChatAck => "Started a fresh chat.";

    /// <inheritdoc />
    public string CommandTopicAck => "Okay — let's focus on {0}.";

    /// <inheritdoc />
    public string CommandTopicsEmpty => "We haven't settled on a topic yet.";

    /// <inheritdoc />
    public string CommandTopicsList => "So far we've touched on: {0}.";

    /// <inheritdoc />
    public string CommandSummaryEmpty => "We haven't talked about anything yet.";

    /// <inheritdoc />
    public string CommandSummary => "In {0} exchange(s) we've covered: {1}.";

    /// <inheritdoc />
    public string CommandWhatDoYouKnowEmpty => "Tell me a subject and I'll share what I know about it.";

    /// <inheritdoc />
    public string CommandCommonThread => "What they all share: {0}.";

    /// <inheritdoc />
    public string CommandNoCommonThread => "I don't know of anything that connects all of them.";

    /// <inheritdoc />
    public string CommandConnectionLead => "Here's what connects them: {0}";

    /// <inheritdoc />
    public string CommandSourcesNoSubject => "Tell me a subject and I'll show you where I learned about it.";

    /// <inheritdoc />
    public string CommandSourcesEmpty => "I don't have any sources on {0} yet.";

    /// <inheritdoc />
    public string CommandSourcesLead => "Here's where what I know about {0} comes from: {1}.";

    /// <inheritdoc />
    public string CommandResearchNoSubject => "Tell me a subject to look up, or paste a link.";

    /// <inheritdoc />
    public string CommandResearchUnavailable => "I can't look things up right now.";

    /// <inheritdoc />
    public string CommandResearchNothing => "I couldn't find anything I could use there.";

    /// <inheritdoc />
    public string CommandBrainstormNoSubject => "Tell me what you'd like me to think through.";

    /// <inheritdoc />
    public string CommandBrainstormEmpty => "I don't know enough about {0} yet to convene a panel.";

    /// <inheritdoc />
    public string CommandBrainstormAmbiguous => "Heads up — \"{0}\" can mean more than one thing. I'm convening on the most likely sense; if you meant {1}, tell me which and I'll re-run.\n";

    /// <inheritdoc />
    public string CommandAdminOnly => "Only an administrator can do that.";

    /// <inheritdoc />
    public string CommandConfirmGeneric => "This will change what I've stored. Want me to go ahead? (yes/no)";

    /// <inheritdoc />
    public string CommandConfirmCancelled => "Okay, I won't do that.";

    /// <inheritdoc />
    public string CommandForgetNoSubject => "Tell me a subject to forget.";

    /// <inheritdoc />
    public string CommandForgetEmpty => "I don't have anything about {0} to forget.";

    /// <inheritdoc />
    public string CommandForgetDone => "Done — I've forgotten what I knew about {0} ({1} fact(s)).";

    /// <inheritdoc />
    public string CommandRememberNoFact => "Tell me a fact and I'll keep it in mind.";

    /// <inheritdoc />
    public string CommandRememberNothing => "I couldn't make out a fact there to remember.";

    /// <inheritdoc />
    public string CommandRememberDone => "Got it — I'll remember that.";

    /// <inheritdoc />
    public bool IsDiscourseClaimFiller(string stem)
    {
        if (string.IsNullOrWhiteSpace(stem))
        {
            return false;
        }

        // A null or blank stem is rejected before the feature lookup is reached.
        return VocabFeatureMath.Has(null, stem, Brabevex.Engine.Lexicon.LexFeature.DiscourseFiller);
    }

    /// <inheritdoc />
    /// <remarks>
    /// The introducer's first whitespace-delimited word, lower-cased, is
    /// looked up in <see cref="SubordClasses"/>. An empty or whitespace
    /// introducer is <see cref="SubordKind.None"/>; an unlisted head word is
    /// reported as <see cref="SubordKind.Other"/> rather than guessed.
    /// </remarks>
    public SubordKind ClassifySubordinator(string introducer)
    {
        if (string.IsNullOrWhiteSpace(introducer))
        {
            return SubordKind.None;
        }

        // The first whitespace-delimited token identifies the subordinating
        // connective itself ("as if" → "as", "in case" → "in", a bare
        // "because" → "because").
        string trimmed = introducer.Trim();
        string firstWord = trimmed.ToLowerInvariant();
        int firstSpace = firstWord.IndexOf(' ');
        // Only a plain space counts as the separator here; a tab leaves the whole lower-cased text
        // as the first word, and that then looks up as Other.
        if (firstSpace > 0)
        {
            firstWord = firstWord.Substring(0, firstSpace);
        }

        if (!SubordClasses.TryGetValue(firstWord, out SubordKind kind))
        {
            return SubordKind.Other;
        }

        return kind;
    }

    /// <summary>
    /// Subject-position pronoun per <see cref="Gender"/>: "he", "she", "it"
    /// or "they". Null for any other value.
    /// </summary>
    public string? SubjectPronounForGender(Gender gender)
    {
        return gender switch
        {
            Gender.Masculine => "he",
            Gender.Feminine => "she",
            Gender.Neuter => "it",
            Gender.Plural => "they",
            _ => null,
        };
    }

    /// <summary>
    /// The gender of a third-person singular pronoun surface, else
    /// <see cref="Gender.Unknown"/>. Matching is case-insensitive and ignores
    /// surrounding whitespace.
    /// </summary>
    public Gender PronounGenderOf(string surface)
    {
        // This throws on a null surface, because nothing guards the Trim call.
        string normalized = surface.Trim().ToLowerInvariant();
        return normalized switch
        {
            // Third-person masculine singular — subject, object, possessive,
            // reflexive.
            "he" or "him" or "his" or "himself" => Gender.Masculine,

            // Third-person feminine singular — subject/object ("her"),
            // reflexive ("herself"), possessive ("hers").
            "she" or "her" or "herself" or "hers" => Gender.Feminine,

            // Third-person neuter singular — subject/object, possessive,
            // reflexive.
            "it" or "its" or "itself" => Gender.Neuter,

            _ => Gender.Unknown,
        };
    }

    /// <inheritdoc />
    public string CoordinatingConjunction => "and";

    /// <summary>
    /// English causal-verb surfaces, read once from the lazily built list.
    /// </summary>
    public IReadOnlyList<string> CausalVerbs => CausalVerbsLazy.Value;

    /// <inheritdoc />
    public string PredicateProbeAuxiliary => "will";

    /// <inheritdoc />
    public IReadOnlyList<string> PerceptionControlVerbs => PerceptionControlVerbsLazy.Value;

    /// <inheritdoc />
    public string CounterfactualGapTemplate => "I can see what causes {0}, but I can't yet work out what would happen if {0} had not occurred — that kind of counterfactual reasoning is a capability I'm still developing.";

    /// <summary>
    /// The order of the patterns is kept as listed. The PP pattern comes first, and AdvP follows
    /// AP, NP and VP, which can take leading adverbs into their own chunk.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<Brabevex.Engine.Grammar.ChunkPattern> BuildChunkPatterns()
    {
        return
        [
            new Brabevex.Engine.Grammar.ChunkPattern
            {
                // A PP here covers only the preposition; AppendChunk names NP as the chunk
                // attached after it, so the object is not matched by this pattern's steps.
                Kind = Brabevex.Engine.Grammar.ChunkKind.PP,
                Steps =
                [
                    new Brabevex.Engine.Grammar.PatternStep([Brabevex.Engine.Tokens.OpClass.Prep], Brabevex.Engine.Grammar.Quantifier.One),
                ],
                MinTokens = 1,
                Head = Brabevex.Engine.Grammar.HeadSelector.First.Instance,
                AppendChunk = Brabevex.Engine.Grammar.ChunkKind.NP,
            },
            new Brabevex.Engine.Grammar.ChunkPattern
            {
                Kind = Brabevex.Engine.Grammar.ChunkKind.VP,
                Steps =
                [
                    new Brabevex.Engine.Grammar.PatternStep([Brabevex.Engine.Tokens.OpClass.Aux], Brabevex.Engine.Grammar.Quantifier.Star),
                    new Brabevex.Engine.Grammar.PatternStep([Brabevex.Engine.Tokens.OpClass.Adverb], Brabevex.Engine.Grammar.Quantifier.Star),
                    new Brabevex.Engine.Grammar.PatternStep([Brabevex.Engine.Tokens.OpClass.Verb], Brabevex.Engine.Grammar.Quantifier.Optional),
                    new Brabevex.Engine.Grammar.PatternStep([Brabevex.Engine.Tokens.OpClass.Adverb], Brabevex.Engine.Grammar.Quantifier.Star),
                ],
                MinTokens = 1,
                Head = new Brabevex.Engine.Grammar.HeadSelector.LastOfClass([Brabevex.Engine.Tokens.OpClass.Verb, Brabevex.Engine.Tokens.OpClass.Aux]),
            },
            new Brabevex.Engine.Grammar.ChunkPattern
            {
                Kind = Brabevex.Engine.Grammar.ChunkKind.NP,
                Steps =
                [
                    new Brabevex.Engine.Grammar.PatternStep([Brabevex.Engine.Tokens.OpClass.Det], Brabevex.Engine.Grammar.Quantifier.Optional),
                    new Brabevex.Engine.Grammar.PatternStep([Brabevex.Engine.Tokens.OpClass.Poss], Brabevex.Engine.Grammar.Quantifier.Optional),
                    new Brabevex.Engine.Grammar.PatternStep([Brabevex.Engine.Tokens.OpClass.Adverb, Brabevex.Engine.Tokens.OpClass.Adjective], Brabevex.Engine.Grammar.Quantifier.Star),
                    new Brabevex.Engine.Grammar.PatternStep([Brabevex.Engine.Tokens.OpClass.CommonNoun, Brabevex.Engine.Tokens.OpClass.ProperNoun], Brabevex.Engine.Grammar.Quantifier.Plus),
                ],
                MinTokens = 1,
                Head = Brabevex.Engine.Grammar.HeadSelector.Last.Instance,
            },
            // Pronoun-only NP — "he" / "she" / "it" / "they" as a free-
            // standing subject or object.
            new Brabevex.Engine.Grammar.ChunkPattern
            {
                Kind = Brabevex.Engine.Grammar.ChunkKind.NP,
                Steps =
                [
                    new Brabevex.Engine.Grammar.PatternStep([Brabevex.Engine.Tokens.OpClass.Pron], Brabevex.Engine.Grammar.Quantifier.One),
                ],
                MinTokens = 1,
                Head = Brabevex.Engine.Grammar.HeadSelector.First.Instance,
            },
            new Brabevex.Engine.Grammar.ChunkPattern
            {
                Kind = Brabevex.Engine.Grammar.ChunkKind.AP,
                Steps =
                [
                    new Brabevex.Engine.Grammar.PatternStep([Brabevex.Engine.Tokens.OpClass.Adverb], Brabevex.Engine.Grammar.Quantifier.Star),
                    new Brabevex.Engine.Grammar.PatternStep([Brabevex.Engine.Tokens.OpClass.Adjective], Brabevex.Engine.Grammar.Quantifier.Plus),
                ],
                MinTokens = 1,
                Head = Brabevex.Engine.Grammar.HeadSelector.Last.Instance,
                ForbidNext = [Brabevex.Engine.Tokens.OpClass.CommonNoun, Brabevex.Engine.Tokens.OpClass.ProperNoun],
            },
            // Bare adverb phrase; not formed when an adjective, verb or
            // auxiliary follows (those take the adverb into their own chunk).
            new Brabevex.Engine.Grammar.ChunkPattern
            {
                Kind = Brabevex.Engine.Grammar.ChunkKind.AdvP,
                Steps =
                [
                    new Brabevex.Engine.Grammar.PatternStep([Brabevex.Engine.Tokens.OpClass.Adverb], Brabevex.Engine.Grammar.Quantifier.Plus),
                ],
                MinTokens = 1,
                Head = Brabevex.Engine.Grammar.HeadSelector.Last.Instance,
                ForbidNext = [Brabevex.Engine.Tokens.OpClass.Adjective, Brabevex.Engine.Tokens.OpClass.Verb, Brabevex.Engine.Tokens.OpClass.Aux],
            },
            new Brabevex.Engine.Grammar.ChunkPattern
            {
                Kind = Brabevex.Engine.Grammar.ChunkKind.SubordConj,
                Steps =
                [
                    new Brabevex.Engine.Grammar.PatternStep([Brabevex.Engine.Tokens.OpClass.SubordConj], Brabevex.Engine.Grammar.Quantifier.One),
                ],
                MinTokens = 1,
                Head = Brabevex.Engine.Grammar.HeadSelector.First.Instance,
            },
            new Brabevex.Engine.Grammar.ChunkPattern
            {
                Kind = Brabevex.Engine.Grammar.ChunkKind.Conj,
                Steps =
                [
                    new Brabevex.Engine.Grammar.PatternStep([Brabevex.Engine.Tokens.OpClass.Conj], Brabevex.Engine.Grammar.Quantifier.One),
                ],
                MinTokens = 1,
                Head = Brabevex.Engine.Grammar.HeadSelector.First.Instance,
            },
            new Brabevex.Engine.Grammar.ChunkPattern
            {
                Kind = Brabevex.Engine.Grammar.ChunkKind.Punct,
                Steps =
                [
                    new Brabevex.Engine.Grammar.PatternStep([Brabevex.Engine.Tokens.OpClass.PunctHard], Brabevex.Engine.Grammar.Quantifier.One),
                ],
                MinTokens = 1,
                Head = Brabevex.Engine.Grammar.HeadSelector.First.Instance,
            },
            new Brabevex.Engine.Grammar.ChunkPattern
            {
                Kind = Brabevex.Engine.Grammar.ChunkKind.PunctSoft,
                Steps =
                [
                    new Brabevex.Engine.Grammar.PatternStep([Brabevex.Engine.Tokens.OpClass.PunctSoft], Brabevex.Engine.Grammar.Quantifier.One),
                ],
                MinTokens = 1,
                Head = Brabevex.Engine.Grammar.HeadSelector.First.Instance,
            },
        ];
    }

    public bool IsCapabilityQuery(string prompt)
    {
        System.ArgumentNullException.ThrowIfNull(prompt);
        // This is a substring test on the whole prompt, so a listed phrase matches anywhere,
        // including inside longer words.
        string lower = prompt.ToLowerInvariant();
        foreach (string phrase in CapabilityQueryPhrases)
        {
            if (lower.Contains(phrase, System.StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <inheritdoc />
    /// <remarks>
    /// Names each observed gap kind with its hit count; with no gaps it
    /// says that no specific limitation has come up in the session.
    /// </remarks>
    public string CapabilityReport(System.Collections.Generic.IReadOnlyList<(string Kind, int Count)> gaps)
    {
        System.ArgumentNullException.ThrowIfNull(gaps);
        if (gaps.Count == 0)
        {
            return "I haven't run into a specific limitation worth flagging in this session yet. In general, I answer from sourced facts and tell you honestly when I can't.";
        }

        // The count picks the plural ending, so 1 gives "hit 1 time" and 3 gives "hit 3 times"; a
        // count of 0 also takes the plural.
        var phrases = System.Linq.Enumerable.Select(gaps,
            g => $"{CapabilityKindLabel(g.Kind)} (hit {g.Count} time{(g.Count == 1 ? string.Empty : "s")})");
        return "Here's what I've found I can't reliably do yet, from real attempts rather than a list someone wrote for me: "
            + string.Join("; ", phrases)
            + ". I flag these honestly instead of guessing.";
    }

    /// <inheritdoc />
    /// <remarks>
    /// Accepts <c>"A is to B as C is to D"</c>: the lower-cased prompt is
    /// split at <c>" as "</c>, and each side at <c>" is to "</c>. Returns the
    /// first three terms; the fourth is the one asked for and may be empty.
    /// </remarks>
    public (string A, string B, string C)? ParseProportionalAnalogy(string prompt)
    {
        System.ArgumentNullException.ThrowIfNull(prompt);
        // Trailing terminators are removed before lower-casing, so "?" at the end never ends up
        // inside a term.
        string lower = prompt.Trim().TrimEnd('?', '.', '!').Trim().ToLowerInvariant();

        // The first " as " is taken as the split point, so a term holding " as " in the left half
        // cuts the analogy in the wrong place; "hot is to cold as up is to down" splits at index
        // 15.
        int asAt = lower.IndexOf(" as ", System.StringComparison.Ordinal);
        if (asAt < 0)
        {
            return null;
        }

        string left = lower.Substring(0, asAt);
        // Adding 4 skips the whole " as " separator, so the right side starts on the first word of
        // C.
        string right = lower.Substring(asAt + 4);

        const string separator = " is to ";
        int leftSep = left.IndexOf(separator, System.StringComparison.Ordinal);
        int rightSep = (right + " ").IndexOf(separator, System.StringComparison.Ordinal);
        // Both halves must hold " is to "; the fourth term after the right separator is never
        // read, so "a is to b as c is to" still parses.
        if (leftSep < 0 || rightSep < 0)
        {
            return null;
        }

        string a = left.Substring(0, leftSep).Trim();
        string b = left.Substring(leftSep + separator.Length).Trim();
        string c = right.Substring(0, rightSep).Trim();

        if (a.Length == 0 || b.Length == 0 || c.Length == 0)
        {
            return null;
        }

        return (a, b, c);
    }

    /// <inheritdoc />
    /// <remarks>
    /// Matches a "how do/should/can/would I/you" lead and returns the
    /// lower-cased remainder, with one leading article removed; null when
    /// nothing remains.
    /// </remarks>
    public string? ParsePlanGoal(string prompt)
    {
        System.ArgumentNullException.ThrowIfNull(prompt);
        string trimmed = prompt.Trim().TrimEnd('?', '.', '!').Trim();
        string lower = trimmed.ToLowerInvariant();

        foreach (string prefix in PlanPrefixes)
        {
            if (lower.StartsWith(prefix, System.StringComparison.Ordinal))
            {
                // The remainder is lower-cased here, so the goal comes back in lower case whatever
                // the case of the prompt.
                string tail = lower.Substring(prefix.Length).Trim();

                // Only the first article token is removed.
                if (tail.StartsWith("a ", System.StringComparison.Ordinal))
                {
                    tail = tail.Substring(2);
                }
                else if (tail.StartsWith("an ", System.StringComparison.Ordinal))
                {
                    tail = tail.Substring(3);
                }
                else if (tail.StartsWith("the ", System.StringComparison.Ordinal))
                {
                    tail = tail.Substring(4);
                }

                // When the article was all that followed, as in "how do i a", the tail is empty
                // and the result is null.
                if (tail.Length == 0)
                {
                    return null;
                }

                return tail.Trim();
            }
        }

        return null;
    }
}
