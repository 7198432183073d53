/*
 * English lexical checks and surface shaping for the language-neutral pipeline. Prompt parsers
 * pull a changed event, an optional effect or a negated event out of "what if" questions. Word
 * predicates classify single tokens, such as possessives, premodifiers, agent, event, device and
 * plural nouns, and modal and deontic markers, using suffix lists, lookup sets or lexicon feature
 * flags. Renderers produce articles, plurals, partitive frames and canonical unit keys. Several
 * members feed each other: IsPremodifierCandidate rejects whatever LooksLikeNounKindSurface
 * accepts, PremodifierMorphologyBand only bands candidates, IndefiniteArticle falls through
 * pronoun, mass and plural checks to IndefiniteArticleFor, and the pluralizers route through
 * PluralizeNoun.
 */
using Brabevex.Engine.Compose.Bank;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;
using Brabevex.Engine.Lexicon;

namespace Brabevex.Engine.Language.English;

/// <summary>
/// Thin parameterization simulacrum: a data and seam provider. It owns English lexical
/// tables, templates, morphology data, and the <see cref="ILanguage"/> contract. The
/// generic algorithms and typed operators stay in the language-neutral pipeline.
/// </summary>
public sealed partial class English : ILanguage
{
    /// <summary>"what if X happened" → (changed event, hypothesized effect) — shared payload
    /// accessor mirror of <see cref="ParseCounterfactual"/>.</summary>
    public (string Cause, string? Effect)? ParseIntervention(string prompt)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        // Normalizes by trimming, dropping trailing ?, . and ! characters, and lower-casing, so
        // prefix and marker matching below is case-insensitive. For example, "What if the dam
        // broke?" becomes "what if the dam broke".
        var p = prompt.Trim().TrimEnd('?', '.', '!').Trim().ToLowerInvariant();
        string? payload = null;
        // Prefixes are tried in table order and the first match wins, so a longer prefix must come
        // before any shorter prefix it begins with.
        foreach (var pfx in InterventionPrefixes)
        {
            if (p.StartsWith(pfx, StringComparison.Ordinal)) { payload = p[pfx.Length..].Trim(); break; }
        }
        // If no prefix matches, or nothing follows the prefix, the result is null rather than an
        // empty cause.
        if (payload == null || payload.Length == 0) return null;
        // The effect stays null when no effect marker occurs, and then the whole payload becomes
        // the cause.
        string cause = payload, effect = null!;
        foreach (var em in InterventionEffectMarkers)
        {
            // Each marker splits at its first occurrence, and markers are tried in table order.
            // The cause side loses any trailing comma or space before the marker.
            var i = payload.IndexOf(em, StringComparison.Ordinal);
            if (i >= 0) { cause = payload[..i].Trim().TrimEnd(',', ' '); effect = payload[(i + em.Length)..].Trim(); break; }
        }
        // The determiner is stripped after the split, so a cause that was only "the" or "a"
        // empties out and yields null.
        var changed = StripLeadingDet(cause);
        if (changed.Length == 0) return null;
        // An effect that strips to nothing becomes null, so callers see "no effect" rather than an
        // empty string.
        if (effect != null) { effect = StripLeadingDet(effect); if (effect.Length == 0) effect = null; }
        return (changed, effect);
    }

    /// <summary>"what if X had not happened" → event behind the negation.</summary>
    public string? ParseCounterfactual(string prompt)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        // Same normalization as ParseIntervention. The prefix here is a single fixed literal
        // instead of a table.
        var p = prompt.Trim().TrimEnd('?', '.', '!').Trim().ToLowerInvariant();
        if (!p.StartsWith("what if ", StringComparison.Ordinal)) return null;
        var payload = p["what if ".Length..].Trim();
        // "what if" with nothing after it has no event to negate.
        if (payload.Length == 0) return null;
        foreach (var marker in CounterfactualNegationSuffixes)
        {
            var mi = payload.IndexOf(marker, StringComparison.Ordinal);
            // Requiring mi > 0 means a marker at the very start of the payload is ignored. Only
            // each marker's first occurrence is examined.
            if (mi > 0)
            {
                var tail = payload[(mi + marker.Length)..].Trim();
                // Letters or digits after the marker mean it is not a trailing negation. The next
                // marker is tried instead of later occurrences of this one.
                if (tail.Length > 0 && tail.Any(char.IsLetterOrDigit)) continue;
                // The text before the marker, minus a leading a, an or the, is the event. For a
                // payload "the dam broke" followed by a negation suffix, this gives "dam broke".
                var ev = StripLeadingDet(payload[..mi].Trim());
                return ev.Length == 0 ? null : ev;
            }
        }
        // Null when no marker sits at the end of the payload.
        return null;
    }

    /// <summary>Strips one English determiner head.</summary>
    private static string StripLeadingDet(string s)
        => s.StartsWith("a ", StringComparison.Ordinal) ? s[2..].Trim()
         : s.StartsWith("an ", StringComparison.Ordinal) ? s[3..].Trim()
         : s.StartsWith("the ", StringComparison.Ordinal) ? s[4..].Trim()
         : s.Trim();

    /// <summary>English reading of a reasoning-capability id.</summary>
    private static string CapabilityKindLabel(string kind) => kind switch
    {
        "counterfactual" => "counterfactual reasoning — working out what would happen if something had not occurred",
        "causal"         => "tracing causes from the structured facts",
        "abduction"      => "inferring a likely unstated cause",
        _                => kind,
    };

    /// <summary>Possessive determiner for a thing's gender.</summary>
    public string PossessiveDeterminerForGender(Gender gender) => gender switch
    {
        Gender.Masculine => "his",
        Gender.Feminine  => "her",
        _                => "its",
    };

    /// <summary>Word forming a reflexive possessive as ``own`` plus head.</summary>
    public bool IsBarePossessiveHead(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        // The comparison is exact and case-sensitive, so "Own" is not a possessive head.
        return string.Equals(word, "own", StringComparison.Ordinal);
    }

    /// <summary>Returns the non-possessive base for an English possessive.</summary>
    public string? PossessiveBase(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        // Words under three characters are rejected, so a bare apostrophe-s can never yield an
        // empty base. "x's" still yields "x".
        if (word.Length < 3) return null;

        // Accepts both the straight and the curly apostrophe, ignoring case. "dog's" gives "dog".
        if (word.EndsWith("'s", StringComparison.OrdinalIgnoreCase) || word.EndsWith("’s", StringComparison.OrdinalIgnoreCase))
            return word[..^2];
        // A plural possessive drops only the apostrophe: "dogs'" gives "dogs". This check is
        // case-sensitive, so "DOGS'" falls through to null.
        if (word.EndsWith("s'", StringComparison.Ordinal) || word.EndsWith("s’", StringComparison.Ordinal))
            return word[..^1];

        // Null signals a word that is not possessive; callers keep the word as it is.
        return null;
    }

    /// <summary>
    /// Function-word guard for topic-anchor intersections. Detection is two-layer:
    /// a small English-specific grammar-word extras set plus the
    /// <see cref="OpClass"/> function classes.
    /// </summary>
    public bool IsTopicAnchorStopword(string word)
    {
        // Null or empty input counts as a stopword, so it can never become a topic anchor.
        if (string.IsNullOrEmpty(word)) return true;
        // The extras set is consulted with the word exactly as given. No lower-casing happens
        // here.
        if (TopicAnchorStopwordExtras.Contains(word)) return true;
        return Classify(word).IsFunction();
    }

    /// <summary>The English rewrite-template bank — its syntax-tower shape data.</summary>
    public Bank BuildTemplateBank() => EnglishTemplateBank.Build();

    /// <summary>The English definite article.</summary>
    public string DefiniteArticle => "the";

    /// <summary>
    /// Indefinite article selection by initial sound. Headword-initial ``h`` with a
    /// SILENT ``h`` takes ``an``; pronounced ``h`` takes ``a``. Consonant-sounded vowel-
    /// letter onsets take ``a``; vowel-sounded onsets take ``an``.
    /// </summary>
    public string IndefiniteArticleFor(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        // An empty word defaults to "a" instead of throwing.
        if (word.Length == 0) return "a";

        var w = word.ToLowerInvariant();
        // Silent-h onsets are checked before the vowel test because their first letter is a
        // consonant.
        foreach (var silent in SilentHOnsets)
            if (w.StartsWith(silent, StringComparison.Ordinal))
                return "an";

        var first = w[0];
        // Any non-vowel first character takes "a", including 'y', digits and symbols.
        if (first is not ('a' or 'e' or 'i' or 'o' or 'u'))
            return "a";

        // Vowel-letter words with a consonant sound, listed in the onset table, take "a". All
        // other vowel-initial words take "an".
        foreach (var consonantSounded in ConsonantSoundedVowelOnsets)
            if (w.StartsWith(consonantSounded, StringComparison.Ordinal))
                return "a";

        return "an";
    }

    public bool IsIndefiniteArticle(string token)
    {
        ArgumentNullException.ThrowIfNull(token);
        // The test ignores case, so a sentence-initial "A" or "An" also counts.
        return string.Equals(token, "a", StringComparison.OrdinalIgnoreCase)
            || string.Equals(token, "an", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Word is an adjective-class premodifier candidate.
    /// </summary>
    public bool IsPremodifierCandidate(string word)
    {
        // Blank input is never a premodifier.
        if (string.IsNullOrWhiteSpace(word)) return false;
        var w = word.Trim().ToLowerInvariant();
        // Multi-word surfaces are rejected, since premodifiers are single tokens.
        if (w.Contains(' ', StringComparison.Ordinal)) return false;
        if (Classify(w).IsFunction()) return false;
        // The noun-kind veto runs before the adjective checks. Because it also fires for unknown
        // and common-noun classes, words the classifier does not know never reach the checks
        // below.
        if (LooksLikeNounKindSurface(w)) return false;

        // A word of adjective class is accepted even without an adjectival suffix.
        if (Classify(w) == OpClass.Adjective) return true;

        if (HasAdjectivalMorphology(w)) return true;

        // Last fallback: any remaining all-letter word of 3 to 12 characters, from a class that is
        // not function, noun or unknown, is accepted. Digits, hyphens and very long words are
        // rejected.
        return w.Length >= 3 && w.Length <= 12 && w.All(char.IsLetter);
    }

    /// <summary>Detects noun-kind/role-shaped premodifier surfaces that must stay
    /// referential rather than becoming gap-driven topic adjectives.</summary>
    internal bool LooksLikeNounKindSurface(string w)
    {
        // Exact dictionary key lookup on the already-normalized word.
        if (KindAnchorNouns.ContainsKey(w)) return true;
        if (IsAgentRoleNoun(w)) return true;
        var oc = Classify(w);
        // Unknown words are treated as noun-like, so they stay referential by default.
        if (oc == OpClass.Unknown || oc == OpClass.CommonNoun) return true;
        // Noun-forming suffixes on words of four or more letters veto the word whatever its class.
        // For example, "motion" ends in "ion" and "actor" ends in "or".
        if (w.Length >= 4 && (
            w.EndsWith("or", StringComparison.Ordinal) ||
            w.EndsWith("ist", StringComparison.Ordinal) ||
            w.EndsWith("ion", StringComparison.Ordinal) ||
            w.EndsWith("ment", StringComparison.Ordinal) ||
            w.EndsWith("ness", StringComparison.Ordinal) ||
            w.EndsWith("ity", StringComparison.Ordinal) ||
            w.EndsWith("ism", StringComparison.Ordinal) ||
            w.EndsWith("hood", StringComparison.Ordinal) ||
            w.EndsWith("ship", StringComparison.Ordinal) ||
            w.EndsWith("ance", StringComparison.Ordinal) ||
            w.EndsWith("ence", StringComparison.Ordinal) ||
            w.EndsWith("ure", StringComparison.Ordinal) ||
            w.EndsWith("age", StringComparison.Ordinal)))
            return true;
        // False only when every lexical, class and suffix test has failed.
        return false;
    }

    /// <summary>Bounded English adjective-host morphology band for premodifier displacement.</summary>
    public int? PremodifierMorphologyBand(string word)
    {
        // Returns null for anything that cannot be a premodifier, so callers can treat null as "no
        // band".
        if (string.IsNullOrWhiteSpace(word)) return null;
        var w = word.Trim().ToLowerInvariant();
        if (w.Contains(' ', StringComparison.Ordinal)) return null;
        // Only candidates get a band, so the vetoes in IsPremodifierCandidate apply here as well.
        if (!IsPremodifierCandidate(w)) return null;
        // Bands are tested in a fixed order and the first match wins. "-ing" words of five or more
        // letters are band 7, for example "rolling".
        if (w.Length >= 5 && w.EndsWith("ing", StringComparison.Ordinal)) return 7;
        // "-en" excluding "-een" gives band 6: "wooden" gives 6, while "green" skips this test.
        if (w.Length >= 5 && w.EndsWith("en", StringComparison.Ordinal) && !w.EndsWith("een", StringComparison.Ordinal)) return 6;
        // Nationality-like endings give band 5, for example "spanish".
        if (w.Length >= 5 && (
            w.EndsWith("ese", StringComparison.Ordinal) ||
            w.EndsWith("ian", StringComparison.Ordinal) ||
            w.EndsWith("ean", StringComparison.Ordinal) ||
            w.EndsWith("ish", StringComparison.Ordinal)))
            return 5;
        // Comparative and superlative endings give band 1, excluding "-ther" and "-nder". So
        // "bigger" gives 1, but "tender" skips it and, ending in neither "ed" nor any band-0
        // suffix, returns null.
        if (w.Length >= 5 && (w.EndsWith("er", StringComparison.Ordinal) || w.EndsWith("est", StringComparison.Ordinal))
            && !w.EndsWith("ther", StringComparison.Ordinal) && !w.EndsWith("nder", StringComparison.Ordinal))
            return 1;
        // "-ed" on four or more letters gives band 3, for example "colored".
        if (w.Length >= 4 && w.EndsWith("ed", StringComparison.Ordinal)) return 3;
        // Common adjective suffixes give band 0, for example "lovely" (ending in 'y') or "useful".
        // A word reaching here has already missed every higher band.
        if (w.Length >= 4 && (
            w.EndsWith("ful", StringComparison.Ordinal) ||
            w.EndsWith("ous", StringComparison.Ordinal) ||
            w.EndsWith("ive", StringComparison.Ordinal) ||
            w.EndsWith("able", StringComparison.Ordinal) ||
            w.EndsWith("ible", StringComparison.Ordinal) ||
            w.EndsWith("less", StringComparison.Ordinal) ||
            w.EndsWith("ical", StringComparison.Ordinal) ||
            w.EndsWith("ic", StringComparison.Ordinal) ||
            w.EndsWith("al", StringComparison.Ordinal) ||
            w.EndsWith('y')))
            return 0;
        return null;
    }

    /// <summary>English adjectival morphology over a normalized token.</summary>
    internal static bool HasAdjectivalMorphology(string w)
        => w.Length >= 4 && (
            w.EndsWith("ful", StringComparison.Ordinal)
            || w.EndsWith("ous", StringComparison.Ordinal)
            || w.EndsWith("ive", StringComparison.Ordinal)
            || w.EndsWith("able", StringComparison.Ordinal)
            || w.EndsWith("ible", StringComparison.Ordinal)
            || w.EndsWith("less", StringComparison.Ordinal)
            || w.EndsWith("ish", StringComparison.Ordinal)
            || w.EndsWith("ese", StringComparison.Ordinal)
            || w.EndsWith("ian", StringComparison.Ordinal)
            || w.EndsWith("ean", StringComparison.Ordinal)
            || w.EndsWith("ical", StringComparison.Ordinal)
            || w.EndsWith("ic", StringComparison.Ordinal)
            || w.EndsWith("al", StringComparison.Ordinal)
            || w.EndsWith("en", StringComparison.Ordinal)
            || w.EndsWith("ed", StringComparison.Ordinal)
            || w.EndsWith("ing", StringComparison.Ordinal)
            || w.EndsWith('y'));

    /// <summary>Tells whether a surface is an English name particle.</summary>
    public bool IsNameParticle(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        // Lookup is on the raw surface, with no trimming or case folding.
        return NameParticles.Contains(word);
    }

    /// <summary>
    /// Agent-role test: the lexicon AgentRole flag on the trimmed, lower-cased word, or else an
    /// "-ist" suffix on five or more letters ("pianist") or an "-ian" suffix on six or more
    /// ("guardian").
    /// </summary>
    public bool IsAgentRoleNoun(string word)
    {
        // Null or empty input is not an agent noun and does not throw.
        if (string.IsNullOrEmpty(word)) return false;
        var w = word.Trim().ToLowerInvariant();
        if (VocabFeatureMath.Has(null, w, LexFeature.AgentRole)) return true;
        if (w.Length >= 5 && w.EndsWith("ist", StringComparison.Ordinal)) return true;
        if (w.Length >= 6 && w.EndsWith("ian", StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>Detects collective plural-class nouns.</summary>
    public bool IsCollectionNoun(string word)
    {
        if (string.IsNullOrEmpty(word)) return false;
        var w = word.Trim().ToLowerInvariant();
        // Unlike the event and device checks, no singularization happens, so the flag must be on
        // the surface form itself.
        return VocabFeatureMath.Has(null, w, LexFeature.CollectionNoun);
    }

    /// <summary>Detects kind-hierarchy event nouns.</summary>
    public bool IsEventNoun(string word)
    {
        if (string.IsNullOrEmpty(word)) return false;
        // The lower-cased word is singularized before lookup, so a plural surface matches through
        // the singular form that SingularizeNoun produces.
        var w = SingularizeNoun(word.Trim().ToLowerInvariant());
        return VocabFeatureMath.Has(null, w, LexFeature.KindEvent);
    }

    /// <summary>Detects kind-hierarchy artefact/device nouns.</summary>
    public bool IsDeviceNoun(string word)
    {
        if (string.IsNullOrEmpty(word)) return false;
        // Same singularize-then-lookup order as IsEventNoun, against the KindDevice flag.
        var w = SingularizeNoun(word.Trim().ToLowerInvariant());
        return VocabFeatureMath.Has(null, w, LexFeature.KindDevice);
    }

    /// <summary>English partitive restrictor rendered as ``kind of of-complement``.</summary>
    public string PartitiveKind(string kind, string of)
    {
        ArgumentNullException.ThrowIfNull(kind);
        ArgumentNullException.ThrowIfNull(of);
        var k = kind.Trim();
        var o = of.Trim();
        // If either side is blank, the result is empty rather than a half frame like "piece of ".
        if (k.Length == 0 || o.Length == 0) return string.Empty;
        // For example, "piece" and "cake" give "piece of cake".
        return k + " of " + o;
    }

    /// <summary>Relational modifier-segment check.</summary>
    public bool IsRelationalComplement(string modifierSegment)
    {
        if (string.IsNullOrEmpty(modifierSegment)) return false;
        // Leading whitespace is ignored and the test ignores case. "of" alone or "of ..." matches,
        // but "often" does not, because a space must follow.
        var t = modifierSegment.TrimStart();
        return t.StartsWith("of ", StringComparison.OrdinalIgnoreCase) || t.Equals("of", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Detects English plural nouns against the bundled lexicon.</summary>
    public bool IsPluralNoun(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        // The vocabulary is the set of bundled lexicon record keys. The key test is exact, and the
        // word is not lower-cased first.
        return this.IsLikelyPluralNoun(word, w => Lexicon.Lexicon.Bundled.Records.ContainsKey(w));
    }

    /// <summary>Corpus-free English plural detector over a caller vocabulary predicate.</summary>
    public bool IsLikelyPluralNoun(string word, Func<string, bool> vocabContains)
    {
        ArgumentNullException.ThrowIfNull(word);
        ArgumentNullException.ThrowIfNull(vocabContains);
        // Words under four characters are never judged plural.
        if (word.Length < 4) return false;

        // Each rule below returns true on a vocabulary hit and otherwise falls through to the next
        // rule, so one word can be tested against several stems.
        if (word.EndsWith("ies", StringComparison.Ordinal))
        {
            // "stories" → "story"
            var y = word[..^3] + "y";
            if (vocabContains(y)) return true;
        }
        // For example, "wolves" tries "wolf" and then "wolfe".
        if (word.EndsWith("ves", StringComparison.Ordinal) && word.Length >= 5)
        {
            // "wolves" → "wolf", "lives" → "life"/"live", "leaves" → "leaf"/"leave".
            // Check both -f and -fe singular candidates; vocabulary decides.
            var stem = word[..^3];
            if (vocabContains(stem + "f")) return true;
            if (vocabContains(stem + "fe")) return true;
        }
        // "es" words try both the two-letter strip and the one-letter strip. For example,
        // "classes" finds "class" here, before the "ss" exclusion below is ever reached.
        if (word.EndsWith("es", StringComparison.Ordinal))
        {
            // "boxes" → "box", "dishes" → "dish", "couches" → "couch"
            var stripped = word[..^2];
            if (vocabContains(stripped)) return true;
            // "fishes" → "fish"
            var shortStripped = word[..^1];
            if (vocabContains(shortStripped)) return true;
        }
        // Words ending in "ss" are skipped, so "glass" is never tested as "glas".
        if (word.EndsWith("s", StringComparison.Ordinal) && !word.EndsWith("ss", StringComparison.Ordinal))
        {
            // "cats" → "cat", "dogs" → "dog"
            var stripped = word[..^1];
            if (vocabContains(stripped)) return true;
        }
        // False whenever the vocabulary lacks every candidate stem, even for real plurals.
        return false;
    }

    /// <summary>English modal auxiliary detector.</summary>
    public bool IsModalAux(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        // The set lookup is case-sensitive; the word is not lower-cased.
        return ModalAuxes.Contains(word);
    }

    /// <summary>English epistemic-hedge tag.</summary>
    public bool IsEpistemicHedge(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        // Lower-cased before lookup, unlike IsModalAux.
        return EpistemicHedges.Contains(word.ToLowerInvariant());
    }

    /// <summary>Bare necessity/possibility denotation.</summary>
    public ModalForce ModalForceOf(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        var w = word.ToLowerInvariant();
        // Necessity is checked first, so a word found in both marker sets reads as necessity.
        if (NecessityMarkers.Contains(w)) return ModalForce.Necessity;
        if (PossibilityMarkers.Contains(w)) return ModalForce.Possibility;
        return ModalForce.None;
    }

    /// <summary>
    /// Deontic reading: prohibition, then obligation, then permission, with None when no
    /// lower-cased marker set matches.
    /// </summary>
    public DeonticForce DeonticForceOf(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        var w = word.ToLowerInvariant();
        // Check prohibition BEFORE obligation so multi-word "must not" resolves
        // to Prohibition rather than collapsing to Obligation.
        if (ProhibitionMarkers.Contains(w)) return DeonticForce.Prohibition;
        if (ObligationMarkers.Contains(w)) return DeonticForce.Obligation;
        // Obligation is checked before permission, so a word in both sets reads as obligation.
        if (PermissionMarkers.Contains(w)) return DeonticForce.Permission;
        return DeonticForce.None;
    }

    /// <summary>
    /// This and the next four predicates lower-case the word and look it up in a fixed set. None of
    /// them trims whitespace.
    /// </summary>
    public bool IsNormativeSectionNoun(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        return NormativeSectionNouns.Contains(word.ToLowerInvariant());
    }

    public bool IsEvaluativeDeonticPredicate(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        return EvaluativeDeonticPredicates.Contains(word.ToLowerInvariant());
    }

    public bool IsDeonticSubject(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        return DeonticSubjects.Contains(word.ToLowerInvariant());
    }

    public bool IsLikelihoodWord(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        return LikelihoodWords.Contains(word.ToLowerInvariant());
    }

    public bool IsLexicalizedGerundNoun(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        return LexicalizedGerundNouns.Contains(word.ToLowerInvariant());
    }

    /// <summary>
    /// This and the following feature-flag checks pass the word through unchanged, with no trimming
    /// or lower-casing, unlike IsCollectionNoun.
    /// </summary>
    public bool IsTemporalNoun(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        return VocabFeatureMath.Has(null, word, LexFeature.TemporalNoun);
    }

    public bool IsPartitiveNoun(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        return VocabFeatureMath.Has(null, word, LexFeature.PartitiveNoun);
    }

    public bool IsMeronymHeadNoun(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        return VocabFeatureMath.Has(null, word, LexFeature.MeronymHead);
    }

    public bool IsStaticLocationPrep(string prep)
    {
        ArgumentNullException.ThrowIfNull(prep);
        return VocabFeatureMath.Has(null, prep, LexFeature.StaticLocationPrep);
    }

    public bool IsTemporalHeadNoun(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        return VocabFeatureMath.Has(null, word, LexFeature.TemporalHead);
    }

    public bool IsInfinitiveMarker(string word)
    {
        ArgumentNullException.ThrowIfNull(word);
        // Exact, case-sensitive match, so "To" at the start of a sentence does not count.
        return word == "to";
    }

    public string CapabilityGapAcknowledgedSuffix
        => "I've noted the gap in my ability and our team will look into it.";

    public string CapabilityGapGenericDecline => "I don't have a way to do that for you yet";

    public string AnalogyGapDecline => "I don't have a way to complete that analogy yet";

    public string PlanningGapDecline => "I don't have a way to plan toward that goal yet";

    public string PlanStepGapNote => "Some steps could not be grounded from available facts.";

    /// <summary>
    /// The {0} slot is filled by the caller with the action phrase that follows "to".
    /// </summary>
    public string ToolBuildOfferTemplate => "I could try to build a small tool to {0} — want me to try?";

    public string ToolBuildDeclinedTemplate => "Okay — I won't try to build that.";

    public string ToolBuildProgressDetail => "Building…";

    /// <summary>
    /// The {0} slot carries the text the trial run produced.
    /// </summary>
    public string ToolBuildReviewTemplate => "Here's what I got when I tried it: {0} Does that look right? Reply yes or no.";

    public string ToolBuildReviewDeclinedTemplate => "Okay — I won't add that tool.";

    /// <summary>
    /// The {0} slot is filled by the caller with the action phrase that now works.
    /// </summary>
    public string ToolBuildLiveConfirmation => "Done — I can {0} for you now.";

    public string AnswerRejectedAck => "Thanks — I'll keep working on that.";

    /// <summary>
    /// The ISO 639-1 language code.
    /// </summary>
    public string Code => "en";

    public string Name => "English";

    /// <summary>English linking copula detector — be-form members.</summary>
    public bool IsLinkingCopula(string surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        // Exact-case set lookup on the raw surface.
        return LinkingCopulaForms.Contains(surface);
    }

    /// <summary>English unit normalizer.</summary>
    public string? NormalizeUnit(string surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        var w = surface.Trim().ToLowerInvariant();
        // Blank input is not a unit.
        if (w.Length == 0) return null;

        // Single-word speed abbreviations.
        if (w == "mph") return "mi/h";
        if (w == "kph") return "km/h";

        // Compound unit: "N per T" (word-internal whitespace, single space).
        const string perMarker = " per ";
        var perIdx = w.IndexOf(perMarker, StringComparison.Ordinal);
        // perIdx > 0 requires text before " per ". For example, "km per hour" gives "km/h".
        if (perIdx > 0)
        {
            var distance = w[..perIdx].Trim();
            var time = w[(perIdx + perMarker.Length)..].Trim();
            var d = NormalizeBaseUnit(distance);
            var t = NormalizeBaseUnit(time);
            if (d != null && t != null) return d + "/" + t;
            // If either side of "per" is unknown, the result is null immediately and no other form
            // is tried.
            return null;
        }

        // Compound unit: "N/T" (single word with embedded slash).
        var slashIdx = w.IndexOf('/');
        // The slash must sit strictly inside the word. For example, "miles/hour" gives "mi/h",
        // while "/s" or "m/" fall through.
        if (slashIdx > 0 && slashIdx < w.Length - 1)
        {
            var distance = NormalizeBaseUnit(w[..slashIdx]);
            var time = NormalizeBaseUnit(w[(slashIdx + 1)..]);
            if (distance != null && time != null) return distance + "/" + time;
            return null;
        }

        // Compound unit: exponent-notation ``N unit^-1`` / ``N⋅time^-1`` /
        // ``N·time^-1`` — the canonical form for inverse-time rates.
        // Same semantic key as ``per``/``/``; emits the canonical ``distance/time``.
        foreach (var sep in new[] { '⋅', '·', ' ' })
        {
            // The separators are the two dot operators and a space. Each is tried at its first
            // occurrence and must have text on both sides.
            var sepIdx = w.IndexOf(sep);
            if (sepIdx <= 0 || sepIdx >= w.Length - 1) continue;
            var rhs = w[(sepIdx + 1)..].Trim();
            foreach (var exp in new[] { "−1", "-1", "^-1", "⁻¹" })
            {
                // Exponent forms are tried in order, so "m s^-1" first matches "-1", leaving "s^",
                // which is unknown. It then matches "^-1", leaving "s", and the result is "m/s".
                if (!rhs.EndsWith(exp, StringComparison.Ordinal)) continue;
                var distKey = NormalizeBaseUnit(w[..sepIdx].Trim());
                var timeKey = NormalizeBaseUnit(
                    rhs[..^exp.Length].Trim());
                if (distKey != null && timeKey != null) return distKey + "/" + timeKey;
            }
        }

        // Single-unit fallback: "meters" gives "m". An unrecognized multi-word surface reaches
        // here and gives null.
        return NormalizeBaseUnit(w);
    }

    /// <summary>Single-token unit canonicalizer. Returns the canonical short-form
    /// or null for unrecognized inputs.</summary>
    private static string? NormalizeBaseUnit(string w) => w switch
    {
        "mm" or "millimeter" or "millimetre" or "millimeters" or "millimetres"
            => "mm",
        "cm" or "centimeter" or "centimetre" or "centimeters" or "centimetres"
            => "cm",
        "meter" or "metre" or "meters" or "metres" or "m"
            => "m",
        "km" or "kilometer" or "kilometre" or "kilometers" or "kilometres"
            => "km",
        "mi" or "mile" or "miles"
            => "mi",
        "ft" or "foot" or "feet"
            => "ft",
        "second" or "sec" or "seconds" or "s"
            => "s",
        "minute" or "min" or "minutes"
            => "min",
        "hr" or "hour" or "hours" or "hrs" or "h"
            => "h",
        "day" or "days"
            => "day",
        "week" or "wk" or "weeks"
            => "wk",
        "month" or "mo" or "months"
            => "mo",
        "year" or "yr" or "years" or "yrs"
            => "yr",
        "g" or "gram" or "grams"
            => "g",
        "kg" or "kilogram" or "kilograms"
            => "kg",
        "lb" or "lbs" or "pound" or "pounds"
            => "lb",
        _ => null,
    };

    /// <summary>English regular plural pipeline.</summary>
    public string PluralizeNoun(string noun)
    {
        // Null and empty input are returned unchanged.
        if (string.IsNullOrEmpty(noun)) return noun;
        // Suffix tests run on a lower-cased copy, but the output keeps the caller's casing of the
        // stem.
        var lower = noun.ToLowerInvariant();

        // Uncountables and Latin/Greek ``-s`` singulars: no regular plural of the
        // surface itself — callers ask ``PluralizeKnownSingular`` instead.
        if (lower.EndsWith("ics", StringComparison.Ordinal)
            || lower.EndsWith("ous", StringComparison.Ordinal)
            || lower.EndsWith("ness", StringComparison.Ordinal))
        {
            // For example, "physics", "nervous" and "kindness" come back unchanged.
            return noun;
        }

        // Words in KeepsItsF skip the f-to-ves rules and fall through to the later endings.
        if (!KeepsItsF.Contains(lower))
        {
            // -ife → -ives (wife → wives), generic -f → -ves (wolf → wolves); -ff
            // endings keep the -f.
            if (lower.EndsWith("ife", StringComparison.Ordinal)) return noun[..^2] + "ves";
            if (lower.EndsWith("f", StringComparison.Ordinal) && !lower.EndsWith("ff", StringComparison.Ordinal))
                return noun[..^1] + "ves";
        }

        // -y after a consonant → -ies (country → countries); vowel-final keeps it
        // (boy → boys).
        if (noun.EndsWith("y", StringComparison.Ordinal) && noun.Length >= 2 && !"aeiouAEIOU".Contains(noun[^2]))
            return noun[..^1] + "ies";

        // Sibilant and ``ch`` endings → -es (box → boxes, match → matches).
        if (lower.EndsWith("x", StringComparison.Ordinal) || lower.EndsWith("z", StringComparison.Ordinal)
            || lower.EndsWith("sh", StringComparison.Ordinal) || lower.EndsWith("ch", StringComparison.Ordinal))
            return noun + "es";

        // Already ends in ``s`` (ass, gas, lens, kiss) → not a valid plural-input
        // form. Return unchanged so the caller's ``IsPluralNoun`` lookup misses
        // and the slot stays empty rather than emitting broken ``asss``.
        if (lower.EndsWith("s", StringComparison.Ordinal)) return noun;

        // Default regular plural: "cat" gives "cats".
        return noun + "s";
    }

    /// <summary>Forms the regular plural of an already-known English singular.</summary>
    public string PluralizeKnownSingular(string noun)
    {
        if (string.IsNullOrEmpty(noun)) return noun;
        // An s-final singular gets "es": "lens" gives "lenses". This is the case PluralizeNoun
        // leaves unchanged.
        if (noun.ToLowerInvariant().EndsWith("s", StringComparison.Ordinal))
            return noun + "es";
        // Every other ending follows the PluralizeNoun rules.
        return this.PluralizeNoun(noun);
    }

    /// <summary>Forms the plural form of a partitive frame's complement side.</summary>
    public string PluralizeSharedKindComplement(string surface)
    {
        if (string.IsNullOrWhiteSpace(surface)) return surface;
        var s = surface.Trim();
        // The match ignores case and needs text before " of ", so a leading "of ..." goes to the
        // last-word branch.
        var ofIdx = s.IndexOf(" of ", StringComparison.OrdinalIgnoreCase);
        if (ofIdx > 0)
        {
            var kind = s[..ofIdx].Trim();
            var rest = s[ofIdx..];
            // The head before "of" is pluralized and the complement is kept: "piece of cake" gives
            // "pieces of cake".
            return this.PluralizeNoun(kind) + rest;
        }
        var space = s.LastIndexOf(' ');
        if (space < 0) return this.PluralizeNoun(s);
        // Without "of", the last word is pluralized: "red apple" gives "red apples".
        return s[..(space + 1)] + this.PluralizeNoun(s[(space + 1)..]);
    }

    /// <summary>English vacuous indefinite determiner renderer.</summary>
    public string IndefiniteArticle(string word, Func<string, bool>? vocabContains = null)
    {
        // An empty result means "write no article".
        if (string.IsNullOrWhiteSpace(word)) return string.Empty;
        var trimmed = word.Trim();
        var lower = trimmed.ToLowerInvariant();

        // Determiner-prefixed surfaces — the caller's gerund-determiner lead
        // or any other pre-existing determiner; pass through untouched.
        var firstToken = lower.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        // A surface that already starts with a determiner gets no further article.
        if (firstToken is "a" or "an" or "my" or "no" or "the" or
            "his" or "her" or "its" or "our" or "any" or "this" or "that" or
            "your" or "some" or "each" or "these" or "their" or "those")
            return string.Empty;

        var tailToken = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? string.Empty;
        // A capitalized last word is treated as a name and takes no article, for example "New
        // York".
        if (tailToken.Length > 0 && char.IsUpper(tailToken[0]))
            return string.Empty;

        // The whole lower-cased surface is compared, so a bare pronoun takes no article.
        if (lower is "he" or "it" or "me" or "my" or "we" or "us" or "him" or "his" or
                     "she" or "her" or "its" or "you" or "our" or "hers" or "ours" or
                     "this" or "they" or "them" or "mine" or "your" or "that" or
                     "their" or "these" or "yours" or "those" or "theirs" or "i")
            return string.Empty;

        // Both the last word and the whole surface are tested for the "-ics" mass-noun ending.
        if (IsMassNoun(tailToken) || IsMassNoun(lower))
            return string.Empty;

        // The plural check only runs when the caller supplies a vocabulary predicate.
        if (vocabContains != null && tailToken.Length > 0 && IsLikelyPluralNoun(tailToken.ToLowerInvariant(), vocabContains))
            return string.Empty;

        var headTokenLower = lower.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        // The article follows the sound of the first word: "old apple" gives "an", from "old".
        return headTokenLower.Length > 0 ? this.IndefiniteArticleFor(headTokenLower) : "a";
    }

    /// <summary>Detects English mass nouns by their ``-ics`` ending.</summary>
    public bool IsMassNoun(string word)
    {
        if (string.IsNullOrWhiteSpace(word)) return false;
        var h = word.Trim().ToLowerInvariant();
        // Needs five or more characters, so "optics" counts.
        return h.Length > 4 && h.EndsWith("ics", StringComparison.Ordinal);
    }

    /// <summary>English proper-name definite-description bolster.</summary>
    public string DefinitionNamedEntitySubject(string subject)
    {
        // Blank input is returned unchanged.
        if (string.IsNullOrWhiteSpace(subject)) return subject;
        var trimmed = subject.Trim();
        if (AlreadyDeterminedSurface(trimmed)) return trimmed;
        var tokens = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Single-word names are left without an article.
        if (tokens.Length < 2) return trimmed;
        // Every word must start with a capital letter. For example, "Red Cross" becomes "The Red
        // Cross".
        if (!tokens.All(w => w.Length > 0 && char.IsUpper(w[0]))) return trimmed;
        var def = this.DefiniteArticle;
        if (def.Length == 0) return trimmed;
        // The definite article is capitalized by hand because the result opens the subject.
        return char.ToUpperInvariant(def[0]) + (def.Length > 1 ? def[1..] : string.Empty) + " " + trimmed;
    }

    /// <summary>
    /// Reports whether the first word is already a determiner: an indefinite article, the definite
    /// article ignoring case, or a secondary determiner after lower-casing.
    /// </summary>
    private bool AlreadyDeterminedSurface(string surface)
    {
        var first = surface.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        // An all-space surface has no first word and counts as undetermined.
        if (first.Length == 0) return false;
        if (this.IsIndefiniteArticle(first)) return true;
        if (string.Equals(first, this.DefiniteArticle, StringComparison.OrdinalIgnoreCase)) return true;
        return this.IsSecondaryDeterminer(first.ToLowerInvariant());
    }

    /// <summary>True when a surface is this language's sentence-terminal punctuation.</summary>
    public bool IsSentenceTerminal(string surface) => surface is "." or "!" or "?";
}
