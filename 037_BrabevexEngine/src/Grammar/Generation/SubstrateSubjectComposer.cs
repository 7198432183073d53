using Brabevex.Engine.Compose;
using Brabevex.Engine.Compare;
using Brabevex.Engine.Grammar.Induction;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Grammar.Generation;

/// <summary>
/// JSON-subject composition lane: read everything committed about the subject out of
/// the triple store, pick the sense and the subject's display surface, and compose an
/// English document from those records through <see cref="SubstrateEventComposer"/>
/// with the induced constituent grammar. Deterministic, zero weights — given the same
/// facts it yields the same document. </summary>
public static class SubstrateSubjectComposer
{
    public static string Compose(
        Store store,
        InducedConstituentGrammar grammar,
        string subject,
        ILanguage lang,
        Func<string, bool>? vocabContains = null,
        string relativePronoun = "which",
        Vocab.Vocab? vocab = null,
        CompoundStore? compounds = null,
        bool? animateHint = null,
        ArticleStore? articles = null,
        INgramOracle? oracle = null,
        string? senseCue = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(grammar);
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(lang);

        var head = HeadWord(subject);
        IReadOnlyList<Record> records = SelectSense(
            Gather(store, head, lang), subject, head, compounds, articles);

        // A sense cue keeps only the is-a facts whose object matches the cue,
        // provided any do.
        if (!string.IsNullOrWhiteSpace(senseCue))
            records = PreferSenseCue(records, senseCue!.Trim());

        // Sense selection and the cue run before head preference, so preference only ever narrows
        // rows that already carry the chosen sense.
        records = PreferSubjectHead(records, head, lang, subject);
        // When no surface is headed by the queried word, the query text itself is displayed.
        var display = DisplaySubject(records, head, lang, subject) ?? subject;
        var (pronoun, relative) = Reference(
            display, lang, vocab, compounds, animateHint, relativePronoun);
        var epithet = SelectEpithet(store, records, display, lang, vocab);
        return SubstrateEventComposer.ComposeDocument(
            grammar, display, records, lang, vocabContains, relative,
            sentencesPerParagraph: 5, subjectPronoun: pronoun, epithet: epithet, vocab: vocab,
            oracle: oracle, store: store);
    }

    private static IReadOnlyList<Record> PreferSubjectHead(
        IReadOnlyList<Record> records,
        string head,
        ILanguage lang,
        string? querySubject = null)
    {
        if (records.Count == 0) return records;

        // Multi-token query subject: rows whose subject is exactly the query win,
        // joined by longer person-name aliases and, for a person query, the rows
        // about the bare head.
        if (querySubject is { Length: > 0 } qs && qs.Trim().Contains(' '))
        {
            var exactSubject = new List<Record>();
            foreach (var r in records)
            {
                if (IsExactQuerySurface(r.Subj.Surface, qs, lang))
                    exactSubject.Add(r);
            }

            if (exactSubject.Count > 0)
            {
                var longerRef = LongerPersonNameAliases(records, qs, head, lang);
                var surnameEvents = PersonQuerySurnameEvents(records, qs, head, lang);
                // With no longer aliases and no surname rows the exact rows are returned unmerged.
                if (longerRef.Count == 0 && surnameEvents.Count == 0)
                    return exactSubject;
                var merged = new List<Record>(exactSubject.Count + longerRef.Count + surnameEvents.Count);
                merged.AddRange(exactSubject);
                merged.AddRange(longerRef);
                merged.AddRange(surnameEvents);
                return merged;
            }
        }

        var exact = new List<Record>();
        var others = new List<Record>(records.Count);
        var namedPerson = new List<Record>();
        var surfaceMatch = new List<Record>(records.Count);

        foreach (var r in records)
        {
            if (IsExactSubjectSurface(r.Subj.Surface, head, lang))
            {
                exact.Add(r);
                continue;
            }

            if (IsCanonicalSubjectSurface(r.Subj.Surface, head, lang))
            {
                others.Add(r);
                if (IsTitleCaseProperName(r.Subj.Surface))
                    namedPerson.Add(r);
                continue;
            }

            if (SurfaceHeadedBy(r.Subj.Surface, head))
            {
                surfaceMatch.Add(r);
                if (IsTitleCaseProperName(r.Subj.Surface))
                    namedPerson.Add(r);
                continue;
            }

            // Causal-verb rows that mention the head as their object join the
            // exact plane.
            if (!lang.IsCausalVerb(r.Verb))
                continue;
            if (MentionsHead(r.Obj?.Surface, head))
                exact.Add(r);
        }

        // Exact-surface rows, including causal rows naming the head as object, take priority over
        // every other tier.
        if (exact.Count > 0)
        {
            if (namedPerson.Count == 0)
                return exact;
            // Graft only the dominant compatible person name headed by the
            // queried word.
            var personExt = SelectDominantPersonNameExtension(namedPerson, head, records, lang);
            if (personExt.Count == 0)
                return exact;
            var merged = new List<Record>(exact.Count + personExt.Count);
            merged.AddRange(exact);
            merged.AddRange(personExt);
            return merged;
        }

        // Bare-head query with no exact-surface facts ("<whatis> bohr?"): default to
        // the dominant full-name person among the named persons, else the canonical variants.
        if (IsBareHeadQuery(querySubject, head, lang))
        {
            var barePool = namedPerson.Count > 0 ? namedPerson : others;
            var bareDom = SelectDominantPersonNameExtension(barePool, head, records, lang);
            if (bareDom.Count > 0)
                return bareDom;
        }

        if (others.Count > 0)
            return others;

        // When no other tier has rows, head-ending surfaces are the last resort, and an empty list
        // results if there are none.
        return surfaceMatch;
    }

    /// <summary>A bare-head query: blank querySubject or normalized equal to <paramref name="head"/>.</summary>
    internal static bool IsBareHeadQuery(string? querySubject, string head, ILanguage lang)
    {
        if (string.IsNullOrWhiteSpace(querySubject)) return true;
        ArgumentNullException.ThrowIfNull(lang);
        var qNorm = lang.StripLeadingDeterminer(querySubject.Trim().ToLowerInvariant());
        var hNorm = head.Trim().ToLowerInvariant();
        return string.Equals(qNorm, hNorm, StringComparison.Ordinal);
    }

    /// <summary>
    /// Surname-query support: when the multi-token query reads as a person name (a
    /// compatible name extension of the head, or a surface with a person-role is-a fact),
    /// the rows whose subject is exactly the bare head are pooled in.
    /// </summary>
    private static List<Record> PersonQuerySurnameEvents(
        IReadOnlyList<Record> records,
        string querySubject,
        string head,
        ILanguage lang)
    {
        if (!IsCompatiblePersonNameExtension(querySubject, head, records, lang)
            && !HasPersonRoleIsA(records, querySubject, lang))
        {
            return new List<Record>();
        }

        var picked = new List<Record>();
        foreach (var r in records)
        {
            if (IsExactSubjectSurface(r.Subj.Surface, head, lang))
                picked.Add(r);
        }

        return picked;
    }

    /// <summary>
    /// Pools only the most frequent compatible person-name surface among the candidates
    /// (the longer surface wins a tie).
    /// </summary>
    private static List<Record> SelectDominantPersonNameExtension(
        IReadOnlyList<Record> candidates,
        string head,
        IReadOnlyList<Record> gathered,
        ILanguage lang)
    {
        var grafted = new List<Record>(candidates.Count);
        foreach (var r in candidates)
        {
            if (IsCompatiblePersonNameExtension(r.Subj.Surface, head, gathered, lang))
                grafted.Add(r);
        }

        if (grafted.Count == 0)
            return grafted;

        var dominant = grafted
            .GroupBy(r => r.Subj.Surface, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenByDescending(g => g.Key.Length)
            .First()
            .Key;

        var filtered = new List<Record>(grafted.Count);
        foreach (var r in grafted)
        {
            // The match ignores case, so "Niels Bohr" and "niels bohr" rows are pooled as one
            // name.
            if (r.Subj.Surface.Equals(dominant, StringComparison.OrdinalIgnoreCase))
                filtered.Add(r);
        }

        return filtered;
    }

    private static List<Record> LongerPersonNameAliases(
        IReadOnlyList<Record> records,
        string querySubject,
        string head,
        ILanguage lang)
    {
        var qTokens = lang.StripLeadingDeterminer(querySubject.Trim())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (qTokens.Length < 2)
            return new List<Record>();

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var grafted = new List<Record>();
        foreach (var r in records)
        {
            var surf = r.Subj.Surface;
            if (string.IsNullOrWhiteSpace(surf)) continue;
            if (IsExactQuerySurface(surf, querySubject, lang)) continue;
            if (!IsTitleCaseProperName(surf)) continue;

            var tokens = surf.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Aliases must be strictly longer than the query and at most six tokens, so "Niels
            // Bohr" admits "Niels Henrik David Bohr" but not "Niels Bohr" itself.
            if (tokens.Length <= qTokens.Length || tokens.Length > 6)
                continue;
            if (!SurfaceHeadedBy(surf, head))
                continue;
            if (!IsCompatiblePersonNameExtension(surf, head, records, lang)
                && !HasPersonRoleIsA(records, surf, lang))
            {
                continue;
            }
            // Only the first row per alias is added here; all rows of each admitted alias are
            // pooled below.
            if (!seen.Add(surf))
                continue;
            grafted.Add(r);
        }

        if (grafted.Count == 0)
            return grafted;

        // Pool every row of the admitted longer aliases alongside the exact surface.
        var allowed = new HashSet<string>(
            grafted.Select(r => r.Subj.Surface),
            StringComparer.OrdinalIgnoreCase);
        var pooled = new List<Record>();
        foreach (var r in records)
        {
            if (allowed.Contains(r.Subj.Surface))
                pooled.Add(r);
        }

        return pooled;
    }

    /// <summary>True when <paramref name="surface"/> owns a person-role IsA fact.</summary>
    private static bool HasPersonRoleIsA(
        IReadOnlyList<Record> records,
        string surface,
        ILanguage lang)
    {
        foreach (var r in records)
        {
            if (r.Relation != TripleRelation.IsA || r.Obj == null)
                continue;
            if (!r.Subj.Surface.Equals(surface, StringComparison.OrdinalIgnoreCase))
                continue;
            var objHead = lang.HeadWordOf(r.Obj.Surface).Trim().ToLowerInvariant();
            if (objHead.Length > 0 && LooksLikeAgentRole(objHead))
                return true;
        }

        return false;
    }

    internal static bool IsExactQuerySurface(string surface, string query, ILanguage lang)
    {
        if (string.IsNullOrWhiteSpace(surface) || string.IsNullOrWhiteSpace(query))
            return false;
        ArgumentNullException.ThrowIfNull(lang);
        var sNorm = lang.StripLeadingDeterminer(surface.Trim().ToLowerInvariant());
        var qNorm = lang.StripLeadingDeterminer(query.Trim().ToLowerInvariant());
        return string.Equals(sNorm, qNorm, StringComparison.Ordinal);
    }

    internal static bool IsCompatiblePersonNameExtension(
        string surface,
        string head,
        IReadOnlyList<Record> gathered,
        ILanguage lang)
    {
        if (string.IsNullOrWhiteSpace(surface) || string.IsNullOrWhiteSpace(head))
            return false;
        ArgumentNullException.ThrowIfNull(gathered);
        ArgumentNullException.ThrowIfNull(lang);

        if (!IsTitleCaseProperName(surface))
            return false;
        if (!SurfaceHeadedBy(surface, head))
            return false;
        // A surface containing " of ", as in "Duke of Bohr", reads as a title or place and is
        // refused.
        if (surface.Trim().ToLowerInvariant().Contains(" of ", StringComparison.Ordinal))
            return false;

        var tokens = surface.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A person name has two to four tokens; "Niels Bohr" passes, a five-token title does not.
        if (tokens.Length is < 2 or > 4)
            return false;
        if (IsGeographicCompoundPrefix(tokens[0]))
            return false;

        var sawPersonType = false;
        var sawNonPerson = false;
        foreach (var r in gathered)
        {
            if (r.Relation != TripleRelation.IsA || r.Obj == null)
                continue;
            if (!r.Subj.Surface.Equals(surface, StringComparison.OrdinalIgnoreCase))
                continue;

            var objHead = lang.HeadWordOf(r.Obj.Surface).Trim().ToLowerInvariant();
            if (objHead.Length == 0) continue;
            if (IsNonPersonEntityKind(objHead))
            {
                sawNonPerson = true;
                continue;
            }
            if (LooksLikeAgentRole(objHead))
                sawPersonType = true;
        }

        // A non-person kind rejects the surface only when no person role was also seen; one
        // person-role is-a fact overrides any number of non-person ones.
        if (sawNonPerson && !sawPersonType)
            return false;
        if (sawPersonType)
            return true;
        // Without any is-a evidence, only two-token names are accepted, so "Niels Henrik Bohr"
        // needs a person-role fact to qualify.
        return tokens.Length == 2;
    }

    internal static bool IsNonPersonEntityKind(string objHead) => objHead switch
    {
        "platform" or "software" or "computer" or "constant" or "mountain" or "equation"
            or "suite" or "model" or "mount" or "river" or "award" or "prize" or "medal"
            or "product" or "service" or "company" or "package" or "machine" or "glacier"
            or "theorem" or "college" or "system" or "island" or "crater" or "valley"
            or "school" or "museum" or "tool" or "peak" or "lake" or "unit" or "analytics"
            or "framework" or "institute" or "corporation" or "application" or "app"
            or "foundation" or "university" => true,
        _ => false,
    };

    private static bool IsGeographicCompoundPrefix(string token) => token switch
    {
        "Mount" or "Mt" or "Mt." or "River" or "Ocean" or "Falls" or "Bay" or "Sea"
            or "Lake" or "Cape" or "Port" or "Peak" or "Fort" or "Gulf" or "Isle"
            or "Valley" or "Island" or "Crater" or "Glacier" => true,
        _ => false,
    };

    /// <summary>
    /// LooksLikeAgentRole proxy for callers that need the person-role check
    /// without exposing the private LooksLikeAgentRole implementation.
    /// </summary>
    internal static bool LooksLikeAgentRolePublic(string objHead) => LooksLikeAgentRole(objHead);

    private static bool LooksLikeAgentRole(string objHead)
    {
        // Heads shorter than three characters are never roles, and the suffix tests below apply
        // only from four characters, so "her" and "or" are excluded.
        if (objHead.Length < 3) return false;
        if (objHead
            is "man" or "woman" or "person" or "human" or "child" or "pupil" or "student"
            or "son" or "daughter" or "brother" or "sister" or "mother" or "father"
            or "people" or "citizen")
            return true;
        if (objHead.Length < 4) return false;
        // Suffix morphology is a broad test: "physicist", "teacher", "author", "historian" and
        // "actress" pass, but so do words such as "water" or "color".
        return objHead.EndsWith("ist", StringComparison.Ordinal)
            || objHead.EndsWith("er", StringComparison.Ordinal)
            || objHead.EndsWith("or", StringComparison.Ordinal)
            || objHead.EndsWith("ian", StringComparison.Ordinal)
            || objHead.EndsWith("ess", StringComparison.Ordinal);
    }

    internal static bool IsTitleCaseProperName(string surface)
    {
        if (string.IsNullOrWhiteSpace(surface)) return false;
        var tokens = surface.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length < 2) return false;
        foreach (var t in tokens)
        {
            // Each token's first character must be upper case, so "Niels bohr" or "Mount St.
            // helens" fails, while "Mt." counts as a capitalised token.
            if (t.Length == 0 || !char.IsUpper(t[0])) return false;
        }

        return true;
    }

    /// <summary>
    /// Exact subject plane: the surface, with a determiner removed, equals the queried
    /// head (<c>"The child" == "child"</c>, and a multi-word surface like
    /// <c>"the child's purpose"</c> is refused). Mere containment never qualifies, so
    /// an object mention or a compound head can no longer own a subject plane.
    /// </summary>
    public static bool IsExactSubjectSurface(string surface, string queryHead, ILanguage lang)
    {
        if (string.IsNullOrWhiteSpace(surface) || string.IsNullOrWhiteSpace(queryHead))
            return false;
        ArgumentNullException.ThrowIfNull(lang);

        var qHead = queryHead.Trim().ToLowerInvariant();
        var sNorm = lang.StripLeadingDeterminer(surface.Trim().ToLowerInvariant());
        return string.Equals(sNorm, qHead, StringComparison.Ordinal);
    }

    private static bool SurfaceHeadedBy(string surface, string head)
    {
        if (string.IsNullOrWhiteSpace(surface)) return false;
        return string.Equals(HeadWord(surface), head, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Canonical-variant subject plane: like exact, but function words and at most one
    /// lexical modifier may precede the head:
    /// <c>"the child"</c> and <c>"a green child"</c> are canonical for <c>"child"</c>,
    /// while the head must remain the last lexical token.
    /// </summary>
    public static bool IsCanonicalSubjectSurface(string surface, string queryHead, ILanguage lang)
    {
        if (string.IsNullOrWhiteSpace(surface) || string.IsNullOrWhiteSpace(queryHead))
            return false;
        ArgumentNullException.ThrowIfNull(lang);

        var qHead = queryHead.Trim().ToLowerInvariant();
        var full = surface.Trim().ToLowerInvariant();
        var sNorm0 = lang.StripLeadingDeterminer(full);
        if (string.Equals(sNorm0, qHead, StringComparison.Ordinal))
            return true;
        if (!SurfaceHeadedBy(sNorm0, qHead))
            return false;

        var lexical = new List<string>(sNorm0.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
        foreach (var tok in sNorm0.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!lang.Classify(tok).IsFunction()) lexical.Add(tok);
        }

        if (lexical.Count == 0)
            return false;
        // The head must be the last lexical token, so "child care" is refused for "child" even
        // though it holds the word.
        if (!string.Equals(lexical[^1], qHead, StringComparison.OrdinalIgnoreCase))
            return false;
        // Head only, or a single non-function modifier + head (adjectival compound).
        // Longer chains (postnominal prepositional phrases, conjoined nouns) stay in
        // tier-2 with other content nouns rather than riding as canonical variants.
        if (lexical.Count == 1)
            return true;
        // Two lexical tokens qualify only without " of ", so "green child" passes while "son of
        // child" does not.
        if (lexical.Count == 2 && !sNorm0.Contains(" of ", StringComparison.Ordinal))
            return true;
        return false;
    }

    // Epithet: the best-scoring is-a object head with role morphology. Generic person
    // nouns never serve; a head the language anchors to the "person" kind passes the
    // score floor with a bonus, and two such heads are joined.
    private static string? SelectEpithet(
        Store store,
        IReadOnlyList<Record> records,
        string subject,
        ILanguage lang,
        Vocab.Vocab? vocab)
    {
        // A missing vocab is replaced by an empty one, so scoring still runs without vocabulary
        // data.
        var ctx = new CategoryQuality.Context(store, vocab ?? new Vocab.Vocab(), lang);
        var scored = new List<(string Token, double Score, bool PersonObject)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Is-a facts from the opening sentence outrank later ones when any exist.
        var sentenceZero = records.Where(r =>
            r.Relation == TripleRelation.IsA && r.Obj != null && r.SentenceIdx == 0).ToList();
        if (sentenceZero.Count > 0)
            records = sentenceZero;

        foreach (var record in records)
        {
            if (record.Relation != TripleRelation.IsA || record.Obj == null)
                continue;

            var headText = lang.HeadWordOf(record.Obj.Surface).Trim().ToLowerInvariant();
            // A head seen once is never scored again, so the first record carrying it decides its
            // signals and provenance bonus.
            if (headText.Length == 0 || !seen.Add(headText))
                continue;

            var signals = CategoryQuality.Score(ctx, record);

            if (CategoryQuality.IsStructuralJunk(signals))
                continue;
            if (!signals.RoleMorphology)
                continue;

            // Generic person nouns name no identity of their own.
            if (headText is "man" or "woman" or "person" or "human" or "people")
                continue;

            // A head the language anchors to the person kind is kept despite a low score.
            bool personObject = lang.KindAnchorNouns.TryGetValue(headText, out var kind)
                && string.Equals(kind, "person", StringComparison.Ordinal);
            if (!personObject && signals.Score < 0.5)
                continue;

            // Session-private facts add 1e6, so any of them outranks every stored fact whatever
            // their category scores.
            double wt = signals.Score + (Substrate.FactPrecedence.IsSessionPrivate(record.Provenance) ? 1e6 : 0d);
            if (personObject)
                wt += 0.75;
            scored.Add((headText, wt, personObject));
        }

        if (scored.Count == 0)
            return null;

        scored.Sort((a, b) =>
        {
            // Sorting by descending score, then person objects first, then ordinal token, makes
            // the result independent of record order.
            int cmp = b.Score.CompareTo(a.Score);
            if (cmp != 0) return cmp;
            cmp = b.PersonObject.CompareTo(a.PersonObject);
            return cmp == 0 ? string.CompareOrdinal(a.Token, b.Token) : cmp;
        });

        // Two person-anchored heads are joined, for example "physicist and philosopher"; with one,
        // the top-scoring head is used even if it is not person-anchored.
        var top = scored.Where(r => r.PersonObject).Take(2).Select(r => r.Token).ToList();
        if (top.Count >= 2)
            return string.Join(" and ", top);

        return scored[0].Token;
    }

    /// <summary>
    /// The subject's display surface from gathered records: among the subject surfaces
    /// headed by the queried word, the most frequent wins. A surface that only extends a
    /// multi-word surface by a prefix is set aside; an exact match of the query and an
    /// all-title-case multi-word name get a bonus.
    /// </summary>
    private static string? DisplaySubject(
        IReadOnlyList<Record> records,
        string head,
        ILanguage lang,
        string? querySubject = null)
    {
        var candidates = new Dictionary<string, (int N, string Surface)>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in records)
        {
            var surf = r.Subj.Surface;
            if (string.IsNullOrWhiteSpace(surf)) continue;
            if (!SurfaceHeadedBy(surf, head)) continue;
            if (candidates.TryGetValue(surf, out var existing))
                candidates[surf] = (existing.N + 1, existing.Surface);
            else
                candidates[surf] = (1, surf);
        }

        if (candidates.Count == 0) return null;

        var surfaces = candidates.Values.Select(v => v.Surface).ToList();
        var fed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var longer in surfaces)
        {
            var lo = longer.Trim().ToLowerInvariant();
            foreach (var shorter in surfaces)
            {
                if (ReferenceEquals(longer, shorter)) continue;
                var so = shorter.Trim().ToLowerInvariant();
                if (lo.Length <= so.Length) continue;
                // Only a suffix at a word boundary counts: "Niels Bohr" ends with " bohr", while
                // "Xbohr" does not end with " bohr" and is never set aside.
                if (!lo.EndsWith(" " + so, StringComparison.Ordinal)) continue;
                // A single-word shorter surface never sets a longer one aside, so "Niels Bohr"
                // stays a candidate even though it extends "Bohr".
                if (!so.Contains(' ', StringComparison.Ordinal)) continue;
                fed.Add(longer);
            }
        }

        string? dominant = null;
        int bestScore = int.MinValue;
        foreach (var (n, surf) in candidates.Values)
        {
            if (fed.Contains(surf)) continue;
            // Frequency dominates small bonuses: three occurrences score 30,000, which outranks a
            // bare-word query match bonus of 1,000 on a surface seen twice (21,000).
            var score = n * 10_000;
            if (querySubject is not null && surf.Equals(querySubject, StringComparison.OrdinalIgnoreCase))
            {
                // A multi-word exact query match adds 1,000,000, more than any realistic frequency
                // gap, so "Niels Bohr" asked by name wins over a far more frequent "Bohr".
                score += querySubject.Trim().Contains(' ', StringComparison.Ordinal) ? 1_000_000 : 1_000;
            }

            var tokens = surf.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length > 1 && tokens.All(t => t.Length > 0 && char.IsUpper(t[0])))
            {
                // An all-title-case multi-word name adds 500,000, which still loses to a
                // multi-word exact query match but beats frequency differences below fifty
                // occurrences.
                score += 500_000;
            }

            // Strict greater-than keeps the first candidate on a tie, so ties follow the
            // dictionary's insertion order, which is the order of the gathered records.
            if (score > bestScore)
            {
                bestScore = score;
                dominant = surf;
            }
        }

        // Every candidate lies in the fed set only when each longer surface extends another
        // multi-word surface; the bonuses are then dropped and raw frequency decides.
        if (dominant is null)
        {
            // Fallback: every surface was set aside; take the most frequent one.
            foreach (var (n, surf) in candidates.Values)
            {
                var score = n * 10_000;
                if (score > bestScore)
                {
                    bestScore = score;
                    dominant = surf;
                }
            }
        }

        return dominant;
    }

    // A surface matches the sense cue when, lower-cased, it equals or contains the cue
    // (or the cue contains it), or when one of its tokens shares a prefix of four or
    // more characters with a cue token.
    internal static bool CueMatches(string surface, string cue)
    {
        var s = surface.Trim().ToLowerInvariant();
        var c = cue.Trim().ToLowerInvariant();
        if (s.Length == 0 || c.Length == 0) return false;
        if (s.Equals(c, StringComparison.Ordinal)) return true;
        // Containment works both ways, so the cue "physicist" matches the surface "nuclear
        // physicist" and the cue "theoretical physicist" matches "physicist".
        if (s.Contains(c, StringComparison.Ordinal) || c.Contains(s, StringComparison.Ordinal)) return true;
        string[] stot = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string[] ctot = c.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var st in stot)
        foreach (var ct in ctot)
        {
            // Prefix matching needs four shared leading characters: "physics" and "physicist"
            // match through "phys", while "phy" alone never counts.
            int m = Math.Min(st.Length, ct.Length);
            if (m < 4) continue;
            int i = 0;
            while (i < m && st[i] == ct[i]) i++;
            if (i >= 4) return true;
        }

        return false;
    }

    private static IReadOnlyList<Record> PreferSenseCue(IReadOnlyList<Record> records, string cue)
    {
        if (records.Count == 0 || cue.Length == 0) return records;
        // If no is-a fact matches the cue the records are returned unfiltered, so an unmatched cue
        // never empties the result.
        if (!records.Any(r => r.Relation == TripleRelation.IsA && r.Obj != null
                              && CueMatches(r.Obj.Surface, cue))) return records;
        // Only is-a rows are filtered; every other relation passes through untouched.
        var keep = records.Where(r => r.Relation != TripleRelation.IsA || r.Obj == null
                                      || CueMatches(r.Obj.Surface, cue)).ToList();
        return keep;
    }

    /// <summary>
    /// Lane A sense pick: for a bare capitalised query with both plain and proper-name
    /// is-a planes, drop the plain-subject is-a rows; with an article store, exclude
    /// competing senses, narrow to the exact plane, and keep only the head-mentioning
    /// rows of the dominant article subject.
    /// </summary>
    private static IReadOnlyList<Record> SelectSense(
        IReadOnlyList<Record> records,
        string subject,
        string head,
        CompoundStore? compounds,
        ArticleStore? articles)
    {
        if (records.Count == 0) return records;

        var exact = records.Where(r => IsExactSubjectSurfaceLoose(r.Subj.Surface, head)
            && r.Relation == TripleRelation.IsA).ToList();
        var named = records.Where(r => IsTitleCaseProperNameHeaded(r.Subj.Surface, head)
            && r.Relation == TripleRelation.IsA).ToList();
        var bareProper = !head.Contains(' ') && !subject.Trim().Contains(' ');
        // Only the first character of the trimmed subject is checked for case.
        var digniterSubject = subject.Trim().Length > 0 && char.IsUpper(subject.Trim()[0]);

        // A capitalised single-word query with both a plain and a proper-name is-a plane drops the
        // plain-subject is-a rows, so "Bohr" keeps "Niels Bohr" facts over "the bohr" facts.
        if (bareProper && digniterSubject && named.Count > 0 && exact.Count > 0)
        {
            records = records.Where(r => !MentionsHead(r.Subj.Surface, head)
                || IsTitleCaseProperNameHeaded(r.Subj.Surface, head)
                || (IsExactSubjectSurfaceLoose(r.Subj.Surface, head)
                    && r.Relation != TripleRelation.IsA)).ToList();
        }

        if (articles is null)
            return records;

        records = ReasonerKeys.ExcludeCompetingSenses(
            records.ToList(), subject, compounds ?? new CompoundStore(), articles);
        exact = records.Where(r => IsExactSubjectSurfaceLoose(r.Subj.Surface, head)
            && r.Relation == TripleRelation.IsA).ToList();

        if (exact.Count > 0)
        {
            // With a capitalised bare query and named rows present, the narrowing is skipped to
            // keep the proper-name plane alive.
            if (!(bareProper && digniterSubject) || named.Count == 0)
            {
                records = records.Where(r => IsExactSubjectSurfaceLoose(r.Subj.Surface, head))
                    .ToList().Concat(
                    records.Where(r => !MentionsHead(r.Subj.Surface, head))).ToList();
            }
        }
        else
        {
            // No exact is-a plane: keep the head-matching rows (exact or proper-name
            // headed) plus the rows that do not mention the head.
            var refSurfaces = records.Where(r => IsExactSubjectSurfaceLoose(r.Subj.Surface, head)
                || IsTitleCaseProperNameHeaded(r.Subj.Surface, head)).ToList();
            if (refSurfaces.Count > 0)
            {
                records = refSurfaces.Concat(
                    records.Where(r => !MentionsHead(r.Subj.Surface, head))).ToList();
            }
        }

        var byArticle = records.Where(r => MentionsHead(r.Subj.Surface, head)
            && articles.Get(r.ArticleId) is not null)
            .GroupBy(r => articles.Get(r.ArticleId)!.Subject);

        var groups = byArticle.ToList();
        // With one article subject or none there is nothing to choose, and the records are
        // returned as they stand.
        if (groups.Count <= 1)
            return records;

        // Article subjects rank by head-matching is-a rows, then by multi-word is-not or
        // defined-as objects, then by total row count.
        var dominant = groups
            .OrderByDescending(g => g.Count(r => r.Relation is TripleRelation.IsA
                                                 && (IsExactSubjectSurfaceLoose(r.Subj.Surface, head)
                                                     || IsTitleCaseProperNameHeaded(r.Subj.Surface, head))))
            .ThenByDescending(g => g.Count(r => r.Relation is TripleRelation.NotIsA or TripleRelation.DefinedAs
                                                && r.Obj is not null
                                                && r.Obj.Surface.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 2))
            .ThenByDescending(g => g.Count())
            .First()
            .Key;

        return records
            .Where(r =>
            {
                if (!MentionsHead(r.Subj.Surface, head)) return true;
                var art = articles.Get(r.ArticleId);
                // Rows whose article is not found are kept, so only rows tied to a losing article
                // subject are dropped.
                return art is null || art.Subject.Equals(dominant);
            })
            .ToList();
    }

    private static bool IsExactSubjectSurfaceLoose(string surface, string head)
    {
        if (string.IsNullOrWhiteSpace(surface) || string.IsNullOrWhiteSpace(head))
            return false;
        var s = surface.Trim().ToLowerInvariant();
        var h = head.Trim().ToLowerInvariant();
        if (s == h) return true;
        var sp = s.IndexOf(' ');
        // A leading word of at most three characters may precede the head, so "the bohr" and "a
        // bohr" match but "young bohr" does not.
        if (sp > 0 && s.Substring(sp + 1) == h && sp <= 3)
            return true;
        return false;
    }

    private static bool IsTitleCaseProperNameHeaded(string surface, string head)
    {
        if (!IsTitleCaseProperName(surface))
            return false;
        var tokens = surface.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Equals(tokens[^1], head.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Read every committed record that mentions the subject — as subject (canonical or
    /// variant) or as a causal object — out of the triple store.
    /// </summary>
    public static IReadOnlyList<Record> Gather(Store store, string subjectHead, ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(lang);

        var head = subjectHead.Trim().ToLowerInvariant();
        if (head.Length == 0) return Array.Empty<Record>();

        var records = new List<Record>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // Surface and head lookups can return the same record, and Append drops the repeat.
        foreach (var r in store.QueryAllBySurface(head)
                                 .Concat(store.QueryByHead(head)))
        {
            if (!MentionsHead(r.Subj.Surface, head)) continue;
            Append(r, records, seen);
        }

        foreach (var r in store.QueryReverse(head)
                                 .Concat(store.QueryReverseByHead(head)))
        {
            // Reverse hits count only when the verb is causal and the head is a whole token of the
            // object.
            if (!lang.IsCausalVerb(r.Verb)) continue;
            if (!MentionsHead(r.Obj?.Surface, head)) continue;
            Append(r, records, seen);
        }

        return records;
    }

    /// <summary>Gather-and-prefer-head for a raw document subject string (tests/benches).</summary>
    public static IReadOnlyList<Record> GatherForSubject(
        Store store,
        string subject,
        ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(subject);
        var head = HeadWord(subject);
        return PreferSubjectHead(Gather(store, head, lang), head, lang);
    }

    /// <summary>Composer display subject for a raw subject string.</summary>
    public static string? DisplaySubjectFor(
        Store store,
        string subject,
        ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(subject);
        var head = HeadWord(subject);
        return DisplaySubject(Gather(store, head, lang), head, lang, subject);
    }

    /// <summary>Composer slot filter: exact head, proper-name suffix plane, or causal-object tier-2.</summary>
    public static IReadOnlyList<Record> PreferSubjectHeadFor(
        Store store,
        string subject,
        ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(subject);
        var head = HeadWord(subject);
        return PreferSubjectHead(Gather(store, head, lang), head, lang, subject);
    }

    /// <summary>Lane-A sense filter for a raw subject string, without compound or article stores.</summary>
    public static IReadOnlyList<Record> SelectSenseFor(
        Store store,
        string subject,
        ILanguage lang)
    {
        ArgumentNullException.ThrowIfNull(subject);
        var head = HeadWord(subject);
        return SelectSense(Gather(store, head, lang), subject, head, null, null);
    }

    /// <summary>Reference/pronoun resolution for a display subject (tests).</summary>
    public static (string Pronoun, string Relative) ReferenceFor(
        string display,
        ILanguage lang,
        bool? animateHint,
        string fallbackRelative)
        => Reference(display, lang, null, null, animateHint, fallbackRelative);

    private static bool MentionsHead(string? surface, string head)
    {
        if (string.IsNullOrWhiteSpace(surface)) return false;
        foreach (var tok in surface.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (string.Equals(tok, head, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static string HeadWord(string subject)
    {
        var tokens = subject.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A blank subject has no tokens and is returned unchanged, so its head is the blank string
        // itself, which Gather rejects as empty.
        return tokens.Length == 0 ? subject : tokens[^1];
    }

    private static (string Pronoun, string Relative) Reference(
        string display,
        ILanguage lang,
        Vocab.Vocab? vocab,
        CompoundStore? compounds,
        bool? animateHint,
        string fallbackRelative)
    {
        var gender = ResolveGender(display, lang, vocab, compounds);
        // Without a known gender or an animacy hint the pronoun is null, leaving the subject named
        // in full.
        var pronoun = gender != Gender.Unknown
            ? lang.SubjectPronounForGender(gender)
            : (animateHint is null ? null : animateHint.Value
                ? lang.SubjectPronounForGender(Gender.Plural)
                : lang.SubjectPronounForGender(Gender.Neuter));

        var relative = gender switch
        {
            Gender.Masculine or Gender.Feminine or Gender.Plural => "who",
            Gender.Neuter => "which",
            _ => animateHint is null ? fallbackRelative : animateHint.Value ? "who" : "which",
        };

        return (pronoun, relative);
    }

    /// <summary>
    /// Resolve the subject's reference gender: a masculine or feminine gender from the
    /// vocab (the whole compound first, then each token), else the bundled lexicon's
    /// gender for any token, else neuter for a common-noun head and unknown otherwise.
    /// </summary>
    private static Gender ResolveGender(
        string display,
        ILanguage lang,
        Vocab.Vocab? vocab,
        CompoundStore? compounds)
    {
        var tokens = display.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Vocab gender is used only when both a vocab and a compound store are given, and only
        // masculine or feminine results end the search.
        if (vocab is not null && compounds is not null)
        {
            var compound = compounds.TryLookup(display.ToLowerInvariant());
            if (compound is { } compoundId)
            {
                var g = vocab.GenderWithCompoundFallback(compoundId, compounds);
                if (g is Gender.Masculine or Gender.Feminine)
                    return g;
            }

            foreach (var tok in tokens)
            {
                if (!vocab.TryGetId(tok.ToLowerInvariant(), out var id))
                    continue;
                var g = vocab.GenderOf(id);
                if (g is Gender.Masculine or Gender.Feminine)
                    return g;
            }
        }

        foreach (var tok in tokens)
        {
            var g = Lexicon.Lexicon.Bundled.GenderOf(tok);
            if (g != Gender.Unknown)
                return g;
        }

        // Neuter is assumed only for a common-noun head; a proper name with no known gender stays
        // unknown, leaving the choice to the animacy hint.
        return lang.Classify(HeadWord(display).ToLowerInvariant()) == OpClass.CommonNoun
            ? Gender.Neuter
            : Gender.Unknown;
    }

    private static void Append(Record record, List<Record> records, HashSet<string> seen)
    {
        // Records are duplicates when article, sentence, subject, verb and object surface all
        // match; the case-sensitive key keeps "Bohr" and "bohr" rows apart.
        var key = $"{record.ArticleId}|{record.SentenceIdx}|{record.Subj.Surface}|{record.Verb}|{record.Obj?.Surface}";
        if (seen.Add(key))
            records.Add(record);
    }
}
