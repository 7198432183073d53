namespace Brabevex.Engine.Research;

using Brabevex.Engine.Language;

/// <summary>
/// Rebuilds a wiki-gap into SEARCH-shaped queries. Substrate gaps still store
/// the bare subject; this shaping lives only on the outbound path so cache
/// keys and gap text stay stable.
///
/// Shape rules (per gap-kind):
///   * born/birth → append birthplace/born/birth date so the search
///     catches biography sentences.
///   * cause/effect → search the subject with the effect named after the cause.
///   * what → append definition.
///   * always → the bare subject, then the candidates discovered from the
///     gap phrase and from the subject.
/// </summary>
public static class ResearchQueryShaper
{
    /// <summary>Ordered query candidates, most specific first.</summary>
    public static IReadOnlyList<string> ShapeQueries(string subject, string gapOrigin)
    {
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(gapOrigin);
        var s = subject.Trim();
        // An all-blank subject yields no queries, and Primary then falls back to the empty trimmed
        // subject.
        if (s.Length == 0) return [];

        var origin = gapOrigin.Trim();
        var lower = origin.ToLowerInvariant();
        var tokens = Tokenize(lower);
        var shaped = new List<string>();

        // Cues are whole tokens, so "birthday" or "reborn" do not trigger this branch.
        if (HasCue(tokens, "born") || HasCue(tokens, "birth"))
        {
            // The wh-word checks read the untrimmed-case-lowered origin, so "Where was X born?"
            // yields "X birthplace" first, then "X born".
            if (StartsWithWh(lower, "where")) { Add(shaped, Join(s, "birthplace")); Add(shaped, Join(s, "born")); }
            else if (StartsWithWh(lower, "when")) { Add(shaped, Join(s, "born")); Add(shaped, Join(s, "birth date")); }
            else { Add(shaped, Join(s, "born")); }
        }

        if (HasCue(tokens, "cause") || HasCue(tokens, "causes")
            || HasCue(tokens, "causing") || HasCue(tokens, "caused"))
        {
            var effect = ExtractEffectAfterCause(tokens, s);
            // The specific effect goes before the generic "causes" query so the list stays
            // most-specific-first.
            if (effect.Length > 0) Add(shaped, Join(s, effect));
            Add(shaped, Join(s, "causes"));
        }

        if (StartsWithWh(lower, "what")) Add(shaped, Join(s, "definition"));

        // The bare subject is added after the shaped forms. Add drops case-insensitive duplicates,
        // so an earlier identical candidate keeps its place.
        Add(shaped, s);

        // Discovered residual, never a fixed modifier. Deliberately UNCAPPED.
        foreach (var phrase in Brabevex.Engine.Substrate.SourceQualificationStore
                     .DiscoverCandidatesFromNeed(StripQuestionOpeners(gapOrigin.Trim())))
        {
            if (IsBareQuestionResidue(phrase)) continue;
            Add(shaped, phrase);
        }
        foreach (var phrase in Brabevex.Engine.Substrate.SourceQualificationStore
                     .DiscoverCandidatesFromNeed(s))
        {
            if (IsBareQuestionResidue(phrase)) continue;
            Add(shaped, phrase);
        }

        return shaped;
    }

    /// <summary>
    /// The entity-naming phrases a search may legitimately target — the bare
    /// subject atom plus the candidates discovered from the gap phrase and
    /// from the subject. Shaped gap-phrases (born/causes/definition) are not
    /// included.
    /// </summary>
    public static IReadOnlyList<string> EntityCandidates(string subject, string gapOrigin)
    {
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(gapOrigin);
        var s = subject.Trim();
        if (s.Length == 0) return [];
        var phrases = new List<string>();
        Add(phrases, s);
        // Computed independently of ShapeQueries' cue gating.
        foreach (var phrase in Brabevex.Engine.Substrate.SourceQualificationStore
                     .DiscoverCandidatesFromNeed(StripQuestionOpeners(gapOrigin.Trim())))
        {
            if (IsBareQuestionResidue(phrase)) continue;
            Add(phrases, phrase);
        }
        foreach (var phrase in Brabevex.Engine.Substrate.SourceQualificationStore
                     .DiscoverCandidatesFromNeed(s))
        {
            if (IsBareQuestionResidue(phrase)) continue;
            Add(phrases, phrase);
        }
        return phrases;
    }

    /// <summary>
    /// A gap-origin QUESTION — <c>"What is a Refrigerator?"</c> — names no
    /// separate entity; its nouns are its own <i>frame</i>. Stripping the
    /// rhetorical prefix leaves the entity the question is actually about,
    /// which is what a research query should carry.
    /// Declarative needs pass through untouched.
    /// </summary>
    static string StripQuestionOpeners(string origin)
    {
        var lower = origin.ToLowerInvariant();
        var tokens = Tokenize(lower);
        // Wh-opener (what/when/who/why/how/where) + the light function words
        // around it. Only a LEADING run is removed, so "how do you become a
        // saint" → "you become a saint". Includes copulas (is/are/was/were),
        // yes/no openers (do/does/did), modal openers (can/could/would/should/
        // will), and articles (a/an/the).
        int drop = 0;
        while (drop < tokens.Count && IsQuestionOpener(tokens[drop])) drop++;
        // When every token is an opener ("how to" aside, e.g. "what is the"), the origin is kept
        // whole rather than reduced to nothing. Note the stripped form is rebuilt from lowercased,
        // punctuation-trimmed tokens.
        return drop == 0 ? origin.Trim()
            : drop >= tokens.Count ? origin.Trim()  // all-prefix (pure "how to")
            : string.Join(' ', tokens.Skip(drop));
    }

    static bool IsQuestionOpener(string t) => t is
        "what" or "when" or "were" or "does" or "did" or "do"
        or "will" or "would" or "could" or "should"
        or "can" or "is" or "are" or "was" or "who"
        or "where" or "why" or "how"
        or "the" or "a" or "an";

    /// <summary>
    /// True when the phrase has no tokens or is a single bare question opener
    /// ("do", "is") — a residual query with no distinguishing noun.
    /// </summary>
    static bool IsBareQuestionResidue(string phrase)
    {
        var tokens = Tokenize(phrase.ToLowerInvariant());
        if (tokens.Count == 0) return true;
        if (tokens.Count == 1 && IsQuestionOpener(tokens[0])) return true;
        return false;
    }

    /// <summary>The first shaped query, or the trimmed subject when there is none.</summary>
    public static string Primary(string subject, string gapOrigin)
    {
        var queries = ShapeQueries(subject, gapOrigin);
        return queries.Count > 0 ? queries[0] : subject.Trim();
    }

    // ---------- helpers ----------

    static bool StartsWithWh(string lower, string wh) =>
        lower.StartsWith(wh + " ", StringComparison.Ordinal)
        || lower.StartsWith(wh + "'", StringComparison.Ordinal)
        || lower.StartsWith(wh + "?", StringComparison.Ordinal)
        || lower.Equals(wh, StringComparison.Ordinal);

    static bool HasCue(IReadOnlyList<string> tokens, string cue)
    {
        foreach (var t in tokens)
            if (string.Equals(t, cue, StringComparison.Ordinal)) return true;
        return false;
    }

    static string ExtractEffectAfterCause(IReadOnlyList<string> tokens, string subject)
    {
        var subjectWords = Tokenize(subject.ToLowerInvariant());
        for (int i = 0; i < tokens.Count; i++)
        {
            var t = tokens[i];
            if (t is "cause" or "causes" or "causing" or "caused")
            {
                var effect = new List<string>();
                for (int j = i + 1; j < tokens.Count; j++)
                {
                    var w = tokens[j];
                    // Function words are skipped anywhere after the cue, not just leading ones:
                    // "cause of loss of the ship" gives "loss ship".
                    if (w is "a" or "an" or "to" or "of" or "or" or "the" or "and") continue;
                    effect.Add(w);
                }
                if (effect.Count == 0) return string.Empty;
                // An effect that merely repeats the subject word for word adds nothing, so it is
                // dropped.
                if (effect.Count == subjectWords.Count
                    && effect.Zip(subjectWords, (a, b) => string.Equals(a, b, StringComparison.Ordinal)).All(x => x))
                    return string.Empty;
                return string.Join(' ', effect);
            }
        }
        return string.Empty;
    }

    static List<string> Tokenize(string lower)
    {
        // SPLIT-ONLY on whitespace, no article filtering.
        var parts = lower.Split(
            (char[]?)null,
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var list = new List<string>(parts.Length);
        foreach (var p in parts)
        {
            // Only trailing punctuation is removed; a leading quote or bracket stays part of the
            // token.
            var trimmed = p.Trim().TrimEnd('?', '!', '.', ',', ';', ':').Trim();
            if (trimmed.Length > 0) list.Add(trimmed);
        }
        return list;
    }

    static string Join(params string[] parts) =>
        string.Join(' ', parts.Where(p => !string.IsNullOrWhiteSpace(p)));

    static void Add(List<string> list, string phrase)
    {
        if (string.IsNullOrWhiteSpace(phrase)) return;
        var clean = phrase.Trim();
        foreach (var existing in list)
            if (string.Equals(existing, clean, StringComparison.OrdinalIgnoreCase)) return;
        list.Add(clean);
    }
}
