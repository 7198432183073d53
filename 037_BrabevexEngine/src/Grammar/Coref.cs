using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;
namespace Brabevex.Engine.Grammar;
/// <summary>Deterministic coreference resolution over parsed clauses.</summary>
public static partial class Coref
{
    public static ParagraphParse ResolveCoreference(
        IReadOnlyList<ParsedClause> sentences,
        ILanguage lang,
        Vocab.Vocab vocab,
        CompoundStore compounds,
        string? topicSurface = null)
    {
        ArgumentNullException.ThrowIfNull(sentences);
        ArgumentNullException.ThrowIfNull(lang);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(compounds);
        var perSentence = new List<IReadOnlyList<CorefMention>>(sentences.Count);
        for (int i = 0; i < sentences.Count; i++)
            perSentence.Add(ExtractMentions(sentences[i], i, vocab, compounds));
        var clusters = ResolveFromMentions(perSentence, lang, vocab, compounds, topicSurface);
        return new ParagraphParse(sentences, clusters);
    }

    /// <summary>Run deterministic merge + pronoun attachment on pre-extracted per-sentence mentions.</summary>
    /// <param name="topicSurface">Optional passage topic surface; when empty, no topic cluster is used.</param>
    public static IReadOnlyList<CorefCluster> ResolveFromMentions(
        IReadOnlyList<IReadOnlyList<CorefMention>> perSentenceMentions,
        ILanguage lang,
        Vocab.Vocab vocab,
        CompoundStore compounds,
        string? topicSurface = null)
    {
        ArgumentNullException.ThrowIfNull(perSentenceMentions);
        ArgumentNullException.ThrowIfNull(lang);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(compounds);
        // Topic tokens are lowercased and split on single spaces to match how BestTopicCluster
        // splits cluster canonicals.
        string[]? topicTokens = string.IsNullOrWhiteSpace(topicSurface)
            ? null
            : topicSurface.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var clusters = new List<CorefCluster>();
        var lastSeen = new List<int>(); // mention sequence number of last use
        int seq = 0;
        for (int s = 0; s < perSentenceMentions.Count; s++)
        {
            foreach (var m in perSentenceMentions[s])
            {
                // seq counts mentions across the whole passage, not per sentence, so lastSeen
                // values strictly grow and a higher value means more recent.
                seq++;
                // Complement nominals first try the subject of their own sentence, so a copula
                // like "Mary is a cat" joins Mary before any name matching is tried. Other
                // nominals only go through name matching.
                int? match = m.Kind switch
                {
                    MentionKind.Nominal => m.Role == MentionRole.Complement
                        ? (FindSameSentenceSubjectCluster(m, clusters) ?? FindNameMatch(m, clusters, lastSeen, vocab, lang))
                        : FindNameMatch(m, clusters, lastSeen, vocab, lang),
                    MentionKind.Pronominal => FindPronounAntecedent(m, clusters, lastSeen, vocab, lang, topicTokens),
                    _ => null,
                };

                if (match is { } ci)
                {
                    var c = clusters[ci];
                    // Gender is set only while it is still Unknown, so the first known gender in a
                    // cluster sticks and later mentions cannot override it.
                    if (c.Gender == Gender.Unknown)
                    {
                        var g = GenderOf(m, vocab, compounds);
                        if (g != Gender.Unknown)
                        {
                            // A proper noun like "Victoria" is often neuter
                            // by morphology but refers to a person. Only keep
                            // a neuter guess if the cluster has no person
                            // evidence at all.
                            if (g != Gender.Neuter || !ClusterIsPersonCandidate(c, vocab, lang))
                                c = c with { Gender = g };
                        }
                    }
                    // The mention is appended before the type is refined, but RefineType reads
                    // only the new mention and the cluster gender, so this order does not change
                    // the result.
                    c.Mentions.Add(m);
                    c = c with { Type = RefineType(c.Type, m, c.Gender, vocab, lang) };
                    clusters[ci] = c;
                    // lastSeen is kept index-aligned with clusters. Every cluster added must push
                    // exactly one lastSeen entry, or the recency lookups read the wrong slot.
                    lastSeen[ci] = seq;
                }
                else if (m.Kind != MentionKind.Pronominal || !IsInterrogative(m.Surface, lang))
                {
                    var gender = GenderOf(m, vocab, compounds);
                    var cluster = new CorefCluster(m.Surface, gender, [m]);
                    cluster.Type = RefineType(EntityType.Unknown, m, gender, vocab, lang);
                    clusters.Add(cluster);
                    lastSeen.Add(seq);
                }
            }
        }
        return clusters;
    }

    /// <summary>Walk a clause tree depth-first, emitting mentions in clause order.</summary>
    private static List<CorefMention> ExtractMentions(
        ParsedClause clause, int sentIdx, Vocab.Vocab vocab, CompoundStore compounds)
    {
        var output = new List<CorefMention>();
        VisitClause(clause, sentIdx, vocab, compounds, isSubord: false, output);
        return output;
    }

    private static void VisitClause(
        ParsedClause clause, int sentIdx, Vocab.Vocab vocab, CompoundStore compounds,
        bool isSubord, List<CorefMention> output)
    {
        switch (clause)
        {
            case ParsedClause.Simple s:
            {
                var baseRole = isSubord ? MentionRole.SubordSubject : MentionRole.Subject;
                switch (s.Subject)
                {
                    case SubjectRole.Simple ss:
                        EmitNpMentions(ss.Np, sentIdx, baseRole, vocab, compounds, output);
                        break;
                    case SubjectRole.Compound sc:
                        foreach (var c in sc.Parts)
                            EmitNpMentions(c, sentIdx, baseRole, vocab, compounds, output);
                        // Also emit compound-level mention so the coref linker
                        // can match "Mary and John" plural pronouns directly.
                        var compoundSurface = RenderCompoundSurface(sc.Parts, sc.Conjs, vocab, compounds);
                        // The compound mention has an empty NameSurface and no head token, so
                        // GenderOf returns Unknown for it and only its surface, through
                        // InferNumber on " and ", makes it plural. It is emitted after its parts,
                        // so a later "they" finds it as a separate cluster.
                        output.Add(new CorefMention(sentIdx, compoundSurface, string.Empty,
                            baseRole, MentionKind.Nominal));
                        break;
                }
                var slots = s.Predicate is PredicateRole.Simple psm
                    ? new List<PredicateSlot> { psm.Slot }
                    : s.Predicate is PredicateRole.Compound pcm
                        ? pcm.Parts.ToList()
                        : new List<PredicateSlot>();
                foreach (var slot in slots)
                {
                    foreach (var o in slot.Objects)
                        EmitNpMentions(o, sentIdx, MentionRole.Object, vocab, compounds, output);
                    if (slot.Complement is Complement.Nominative nc)
                        EmitNpMentions(nc.Chunk, sentIdx, MentionRole.Complement, vocab, compounds, output);
                }
                foreach (var sub in s.Subordinates)
                    VisitClause(sub.Body, sentIdx, vocab, compounds, isSubord: true, output);
                break;
            }
            case ParsedClause.Compound comp:
                foreach (var child in comp.Clauses)
                    VisitClause(child, sentIdx, vocab, compounds, isSubord, output);
                break;
        }
    }

    private static void EmitNpMentions(
        Chunk chunk, int sentIdx, MentionRole role, Vocab.Vocab vocab, CompoundStore compounds,
        List<CorefMention> output)
    {
        if (chunk.Kind != ChunkKind.NP || chunk.Tokens.Count == 0) return;
        var opClass = vocab.Class(chunk.Tokens[0].SurfaceId);
        // A single-token possessive NP is not split here; it falls through and is classed by the
        // Pron check below, so it may become a nominal mention.
        if (opClass == OpClass.Poss && chunk.Tokens.Count > 1)
        {
            // Possessor becomes its own mention; the head is the possessee.
            var possessorSurface = TokenSurface(chunk.Tokens[0], vocab, compounds);
            // The possessor is always emitted as Pronominal, even when it is a name, so it is
            // resolved through the pronoun table. A surface not in that table becomes a new
            // cluster.
            output.Add(new CorefMention(sentIdx, possessorSurface, string.Empty,
                MentionRole.Possessor, MentionKind.Pronominal));
            var head = chunk.Tokens.Skip(1).ToArray();
            var headSurface = string.Join(' ', head.Select(t => TokenSurface(t, vocab, compounds)));
            // The possessee mention takes its last token as head and keeps
            // its own name-preserving surface.
            TokenId? headTok2 = head.Length > 0 ? head[^1] : null;
            var headName2 = NamePreservingSurfaceForTail(head, headTok2, vocab, compounds);
            output.Add(new CorefMention(sentIdx, headSurface, headName2, role,
                MentionKind.Nominal, headTok2));
            return;
        }
        // Only a bare one-token pronoun counts as pronominal; "he himself" stays nominal.
        var kind = opClass == OpClass.Pron && chunk.Tokens.Count == 1
            ? MentionKind.Pronominal
            : MentionKind.Nominal;
        var surface = string.Join(' ', chunk.Tokens.Select(t => TokenSurface(t, vocab, compounds)));
        // Head token: only for nominal mentions whose head index lies
        // inside the chunk.
        int headIdx = chunk.HeadIndex - chunk.Start;
        TokenId? headTok = kind == MentionKind.Nominal && headIdx >= 0 && headIdx < chunk.Tokens.Count
            ? chunk.Tokens[headIdx]
            : null;
        // Nominal mentions keep the proper-noun tail through the head
        // ("the Old Mill staff" → "Old Mill staff") instead of just "staff".
        var namePreservingSurface = kind == MentionKind.Pronominal
            ? string.Empty
            : NamePreservingSurfaceForTail(chunk.Tokens, headTok, vocab, compounds);
        output.Add(new CorefMention(sentIdx, surface, namePreservingSurface, role, kind, headTok));
    }

    /// <summary>
    /// Builds the canonical <c>NameSurface</c> of a mention: the name-modifier
    /// tokens that precede the head, followed by the head itself, each in its
    /// display form. Returns an empty string when there is no head token or
    /// the head does not occur among the tokens.
    /// </summary>
    private static string NamePreservingSurfaceForTail(
        IReadOnlyList<TokenId> tokens, TokenId? headTok, Vocab.Vocab vocab, CompoundStore compounds)
    {
        TokenId headToken;
        if (headTok is { } h)
            headToken = h;
        else
            return string.Empty;
        uint headSurfaceId = headToken.SurfaceId;
        var parts = new List<string>();
        bool sawName = false;
        foreach (var tok in tokens)
        {
            // Matching is by SurfaceId, so the first token equal to the head word ends the walk
            // even if it is not the head's actual position. Non-name modifiers before it are
            // skipped.
            if (tok.SurfaceId == headSurfaceId)
            {
                parts.Add(TripleHelpers.ResolveTokenDisplay(tok, vocab, compounds));
                sawName = true;
                break;
            }
            if (TripleHelpers.TokenIsNameModifier(tok, vocab))
                parts.Add(TripleHelpers.ResolveTokenDisplay(tok, vocab, compounds));
        }
        if (!sawName) return string.Empty;
        return string.Join(' ', parts);
    }

    private static string TokenSurface(TokenId t, Vocab.Vocab vocab, CompoundStore compounds)
    {
        // Compound ids share the SurfaceId namespace. Without this branch, compound coordinations like
        // "hi and hello" rendered as the raw id "c256137918".
        uint sid = t.SurfaceId;
        // Compound lookup must run before vocab because the ids share one namespace. Compound
        // displays are lowercased to match vocab surfaces.
        var entry = compounds.Get(sid);
        return entry is not null
            ? entry.Display.ToLowerInvariant()
            : vocab.Surface(sid);
    }

    private static Gender GenderOf(CorefMention mention, Vocab.Vocab vocab, CompoundStore compounds)
    {
        if (mention.HeadToken is { } t)
        {
            // The head token's lexical gender takes precedence. The pronoun table is consulted
            // only when there is no head token or it yields Unknown.
            var g = vocab.GenderWithCompoundFallback(t.SurfaceId, compounds);
            if (g != Gender.Unknown) return g;
        }
        if (mention.Kind == MentionKind.Pronominal)
        {
            var feats = PronounFeatures(mention.Surface);
            if (feats is { Gender: var pGender }) return pGender;
        }
        return Gender.Unknown;
    }

    private static string RenderCompoundSurface(
        IReadOnlyList<Chunk> parts, IReadOnlyList<Chunk> conjs, Vocab.Vocab vocab, CompoundStore compounds)
    {
        var words = new List<string>(parts.Count * 2);
        for (int i = 0; i < parts.Count; i++)
        {
            var surf = string.Join(' ', parts[i].Tokens.Select(t => TokenSurface(t, vocab, compounds)));
            words.Add(surf);
            // When there are fewer conjunctions than parts, the missing separators are just
            // omitted; extra conjunctions beyond parts.Count are ignored.
            if (i < conjs.Count)
            {
                var conj = string.Join(' ', conjs[i].Tokens.Select(t => TokenSurface(t, vocab, compounds)));
                words.Add(conj);
            }
        }
        return string.Join(' ', words);
    }

    /// <summary>Find the most recent cluster whose member mentions include a SUBJECT role in the given sentence. Used to link a NP-complement back to its sentence's subject — so "Mary is a cat" gives "a cat" the same cluster as "Mary".</summary>
    private static int? FindSameSentenceSubjectCluster(CorefMention mention, List<CorefCluster> clusters)
    {
        // The scan runs newest cluster first, and only Subject role counts, so a
        // subordinate-clause subject never becomes the complement's target.
        for (int i = clusters.Count - 1; i >= 0; i--)
            foreach (var m in clusters[i].Mentions)
                if (m.SentenceIdx == mention.SentenceIdx && m.Role == MentionRole.Subject)
                    return i;
        return null;
    }

    private static int? FindNameMatch(
        CorefMention mention, List<CorefCluster> clusters, List<int> lastSeen,
        Vocab.Vocab vocab, ILanguage lang)
    {
        var tokens = mention.Surface.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0) return null;
        bool childIsCompound = IsCompoundSurface(tokens, lang);
        // Pass 1: strict surface-equality, or a suffix match.
        for (int i = 0; i < clusters.Count; i++)
        {
            var clusterTokens = clusters[i].Canonical.ToLowerInvariant()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            bool parentIsCompound = IsCompoundSurface(clusterTokens, lang);
            // An exact match is accepted before the compound check, so identical compound surfaces
            // still merge.
            if (clusterTokens.SequenceEqual(tokens)) return i;

            // must not merge a compound mention ("tom and jerry") with
            // one of its components ("tom"). Require compound/non-compound
            // to match; otherwise "Tom and Jerry came." collapses into a
            // single cluster, losing the plural referent and cascading the
            // rest of the paragraph off-topic ("Jerry" vs "tom and jerry").
            if (childIsCompound != parentIsCompound) continue;

            // Child is a proper titled/longer form of parent, or vice versa.
            var longer = tokens.Length > clusterTokens.Length ? tokens : clusterTokens;
            var shorter = tokens.Length > clusterTokens.Length ? clusterTokens : tokens;
            var idx = FindSubslice(longer, shorter);
            // The shorter form must be a suffix of the longer one. For example, "smith" matches
            // "mr smith" (start 1, nothing left over), but "mr" does not.
            if (idx is { } start && longer.Length - start - shorter.Length == 0)
            {
                // Accept merge when shorter ends exactly where longer ends, contains the
                // head word, and longer does not open with a proper noun, pre-determiner
                // or number ahead of it.
                var headWord = lang.HeadWordOf(string.Join(' ', longer));
                // When the longer form opens with a proper noun, pre-determiner or number, the
                // suffix match is refused. So "two cats" and "cats" stay apart, as do "Paris
                // Hilton" and "hilton", though this is decided only when start > 0.
                bool matchesProper = start > 0 && vocab.TryGetId(longer[0], out var id)
                    && vocab.Class(id) is OpClass.ProperNoun or OpClass.Det or OpClass.Number;
                if (!matchesProper && Array.IndexOf(shorter, headWord) >= 0) return i;
            }
        }
        // Pass 2: a definite description ("the bakery") attaches to an earlier
        // cluster whose first capitalised nominal mention has the same common-noun
        // head and a longer name, even across sentence boundaries.
        var headTok = mention.HeadToken;
        if (headTok is not { } ht) return null;
        if (vocab.Class(ht.SurfaceId) != OpClass.CommonNoun) return null;
        // NameSurface counts only the name modifiers up to the head, so "the bakery" counts as 1
        // and "the Old Mill bakery" counts as 3.
        int mentionNameCount = string.IsNullOrEmpty(mention.NameSurface)
            ? 0
            : mention.NameSurface.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        // Must be a short definite reference — "the bakery", "the customer",
        // "this gift" etc.
        if (mentionNameCount > 1) return null;
        if (tokens.Length == 0) return null;
        if (!lang.IsDefiniteDeterminer(tokens[0])) return null;
        // Prefer the most-recently-seen clusters (lastSeen).
        var order = Enumerable.Range(0, clusters.Count)
            .OrderByDescending(i => i < lastSeen.Count ? lastSeen[i] : 0)
            .ToArray();
        foreach (int i in order)
        {
            // Only the first capitalised nominal mention of each cluster is compared; later named
            // mentions are ignored in this pass.
            var candidateMention = clusters[i].Mentions
                .FirstOrDefault(m => m.Kind == MentionKind.Nominal
                    && !string.IsNullOrEmpty(m.NameSurface)
                    && char.IsUpper(m.NameSurface[0]));
            if (candidateMention is null) continue;
            // HeadToken.Value is assumed to be present here. A non-empty NameSurface is only
            // produced when a head token was given.
            if (candidateMention.HeadToken.Value.SurfaceId != ht.SurfaceId) continue;
            int nameCount = string.IsNullOrEmpty(candidateMention.NameSurface)
                ? 0
                : candidateMention.NameSurface.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            // Require the known name to be longer than the definite-description —
            // "the bakery" (1 word) may attach to "the new bakery" (3 words)
            // but not to a bare "bakery" (1 word) or anything smaller.
            if (nameCount > mentionNameCount) return i;
        }
        // Pass 3: attach to the most recent cluster that has a named
        // (capitalised) nominal mention and a nominal mention with the same
        // head noun.
        foreach (int i in order)
        {
            var cluster = clusters[i];
            // The cluster must have at least one named (proper-noun) mention
            // so that generic/family-role clusters don't absorb every later
            // common noun.
            bool anyNamed = cluster.Mentions.Any(m =>
                m.Kind == MentionKind.Nominal
                && !string.IsNullOrEmpty(m.NameSurface)
                && char.IsUpper(m.NameSurface![0]));
            if (!anyNamed) continue;
            bool anySameHead = cluster.Mentions.Any(m =>
                m.Kind == MentionKind.Nominal
                && m.HeadToken is { } ot && ot.SurfaceId == ht.SurfaceId);
            if (!anySameHead) continue;
            return i;
        }
        return null;
    }

    /// <summary>Classify a nominal mention as Person, Place or Thing from its name surface, type hint and the language's kind-anchor nouns.</summary>
    private static EntityType TypeOfMention(CorefMention mention, Vocab.Vocab vocab, ILanguage lang)
    {
        if (mention.Kind != MentionKind.Nominal) return EntityType.Unknown;
        var best = EntityType.Unknown;
        // Place-name shortcut applies before any token-by-token lookup so
        // multi-word toponyms ("San Francisco") aren't classed by their
        // head word.
        if (mention.NameSurface.Length > 0 && lang.IsLikelyPlaceName(mention.NameSurface))
            best = Stronger(best, EntityType.Place);
        var nominalSource = mention.NameSurface.Length > 0 ? mention.NameSurface : mention.Surface;
        // factor type-hint words (e.g. "city") into the type assignment so a
        // toponym with stripped-modifier surface still types as Place when the
        // type-hint is a kind anchor.
        var src = mention.TypeHint.Length > 0
            ? nominalSource + " " + mention.TypeHint
            : nominalSource;
        // Kind-word → type-tag mapping comes from the language pack.
        var anchors = lang.KindAnchorNouns;
        string personCode = lang.PersonKind;
        string placeCode = lang.PlaceKind;
        foreach (var rawTok in src.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var surfLower = rawTok.ToLowerInvariant();
            var hasVocab = vocab.TryGetId(surfLower, out var surfId);
            // A proper noun counts as a person only when the vocab gives it a masculine or
            // feminine gender; a neuter-gendered name adds nothing here.
            if (hasVocab && vocab.Class(surfId) == OpClass.ProperNoun
                && vocab.GenderOf(surfId) is Gender.Masculine or Gender.Feminine)
                best = Stronger(best, EntityType.Person);
            if (anchors.Count > 0 && anchors.TryGetValue(surfLower, out var code))
            {
                if (code == personCode && personCode.Length > 0)
                    best = Stronger(best, EntityType.Person);
                else if (code == placeCode && placeCode.Length > 0)
                    best = Stronger(best, EntityType.Place);
                else
                    best = Stronger(best, EntityType.Thing);
            }
        }
        return best;
    }

    private static EntityType RefineType(
        EntityType current, CorefMention addition, Gender clusterGender, Vocab.Vocab vocab, ILanguage lang)
    {
        var t = Stronger(current, TypeOfMention(addition, vocab, lang));
        // A gendered cluster is always at least Person, whatever its mentions say.
        if (clusterGender is Gender.Masculine or Gender.Feminine) t = Stronger(t, EntityType.Person);
        return t;
    }

    /// <summary>
    /// Ties keep the first argument, so the current type survives an equal-rank addition.
    /// </summary>
    private static EntityType Stronger(EntityType a, EntityType b) => Rank(a) >= Rank(b) ? a : b;
    /// <summary>
    /// The order is Person &gt; Place &gt; Org &gt; Thing &gt; Unknown; types only ever move
    /// upward.
    /// </summary>
    private static int Rank(EntityType t) => t switch
    {
        EntityType.Person => 4,
        EntityType.Place => 3,
        EntityType.Org => 2,
        EntityType.Thing => 1,
        _ => 0,
    };

    private static bool ClusterIsPersonCandidate(CorefCluster cluster, Vocab.Vocab vocab, ILanguage lang)
    {
        var anchors = lang.KindAnchorNouns;
        string personCode = lang.PersonKind;
        // Clusters already typed as a non-person entity are never person candidates.
        if (cluster.Type is EntityType.Place or EntityType.Org or EntityType.Thing) return false;
        foreach (var mention in cluster.Mentions)
        {
            if (mention.Kind != MentionKind.Nominal) continue;
            // Any capitalised name surface counts as person evidence, even for places, unless the
            // cluster type already excluded it above.
            if (mention.NameSurface.Length > 0 && char.IsUpper(mention.NameSurface[0]))
                return true;
            if (mention.HeadToken is { } head)
            {
                if (vocab.Class(head.SurfaceId) == OpClass.ProperNoun)
                    return true;
                // Kind-anchor person noun is also a person target.
                if (personCode.Length > 0 && anchors.TryGetValue(vocab.Surface(head.SurfaceId).ToLowerInvariant(), out var pk) && pk == personCode)
                    return true;
            }
        }
        return false;
    }

    // The cluster whose canonical words overlap the topic tokens most (ties go
    // to the cluster with more mentions); -1 when there is no overlap.
    private static int BestTopicCluster(List<CorefCluster> clusters, string[]? topicTokens)
    {
        if (topicTokens is null || topicTokens.Length == 0) return -1;
        int best = -1;
        int bestScore = 0;
        int bestMentions = 0;
        for (int i = 0; i < clusters.Count; i++)
        {
            var words = clusters[i].Canonical.ToLowerInvariant()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int score = 0;
            foreach (var t in topicTokens)
                if (Array.IndexOf(words, t) >= 0) score++;
            // A cluster needs at least one overlapping word to become the topic cluster. Ties on
            // score go to the cluster with more mentions, and a full tie keeps the earlier
            // cluster.
            if (score == 0) continue;
            var mentions = clusters[i].Mentions.Count;
            if (score > bestScore || (score == bestScore && mentions > bestMentions))
            {
                best = i;
                bestScore = score;
                bestMentions = mentions;
            }
        }
        return best;
    }

    /// <summary>Return the start index of the first match of <paramref name="needle"/> in <paramref name="haystack"/>, or null.</summary>
    private static int? FindSubslice(string[] haystack, string[] needle)
    {
        // An empty needle yields null, not 0, so an empty shorter surface never counts as a suffix
        // match.
        if (needle.Length == 0 || needle.Length > haystack.Length) return null;
        for (int i = 0; i <= haystack.Length - needle.Length; i++)
        {
            bool ok = true;
            for (int j = 0; j < needle.Length; j++)
                if (haystack[i + j] != needle[j]) { ok = false; break; }
            if (ok) return i;
        }
        return null;
    }

    private static bool IsCompoundSurface(string[] tokens, ILanguage lang)
    {
        foreach (var t in tokens)
            if (lang.IsSimpleCoordinator(t)) return true;
        return false;
    }

    private static bool IsInterrogative(string surface, ILanguage lang)
    {
        var s = surface.ToLowerInvariant();
        foreach (var w in lang.WhInterrogativeWords)
            if (string.Equals(s, w, StringComparison.Ordinal)) return true;
        return false;
    }

    private enum Number : byte { Singular, Plural }

    private readonly record struct PronFeatures(Number Number, Gender Gender, bool Reflexive = false);

    private static PronFeatures? PronounFeatures(string surface) => surface.ToLowerInvariant() switch
    {
        "he" or "him" or "his" => new(Number.Singular, Gender.Masculine),
        "himself" => new(Number.Singular, Gender.Masculine, Reflexive: true),
        "she" or "her" or "hers" => new(Number.Singular, Gender.Feminine),
        "herself" => new(Number.Singular, Gender.Feminine, Reflexive: true),
        "it" or "its" => new(Number.Singular, Gender.Neuter),
        "itself" => new(Number.Singular, Gender.Neuter, Reflexive: true),
        "they" or "them" or "theirs" or "their" => new(Number.Plural, Gender.Neuter),
        "themselves" => new(Number.Plural, Gender.Neuter, Reflexive: true),
        // First-person pronouns. Gender is underspecified for these forms,
        // so they may merge with any cluster of matching number.
        "me" or "my" or "mine" or "i" => new(Number.Singular, Gender.Unknown),
        "myself" => new(Number.Singular, Gender.Unknown, Reflexive: true),
        "we" or "us" or "our" or "ours" => new(Number.Plural, Gender.Unknown),
        "ourselves" => new(Number.Plural, Gender.Unknown, Reflexive: true),
        // Ambiguous second-person "you" / "your" / "yours": either singular or plural
        // in the host language. We fold to Plural so an accidental merge with a named
        // cluster (treated as 3rd-person neuter) doesn't happen. Second-person forms are
        // inherently referential — they attach to the listener in context — so the
        // fold to Plural avoids a cluster-genre mismatch.
        "you" or "your" or "yours" => new(Number.Plural, Gender.Unknown),
        "yourselves" or "yourself" => new(Number.Plural, Gender.Unknown, Reflexive: true),
        _ => null,
    };

    /// <summary>Crude number inference: last token plural if it ends in 's' and isn't a singular-only noun. Used mostly for <c>"Mary and John"</c> → plural.</summary>
    private static Number InferNumber(string surface)
    {
        var s = surface.ToLowerInvariant();
        // Any surface containing " and " is plural, which is how compound subject mentions turn
        // plural.
        if (s.Contains(" and ", StringComparison.Ordinal)) return Number.Plural;
        var toks = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (toks.Length == 0) return Number.Singular;
        var last = toks[^1];
        // Words of 3 letters or fewer are never pluralised, so "bus" and "gas" stay singular,
        // while "cats" (4 letters) counts as plural.
        if (last.Length > 3 && last.EndsWith('s') && !last.EndsWith("ss", StringComparison.Ordinal)
            && !last.EndsWith("us", StringComparison.Ordinal)
            && !last.EndsWith("is", StringComparison.Ordinal))
            return Number.Plural;
        // Irregular plurals ("children", "mice") are not detected.
        // Singular is the safe default.
        return Number.Singular;
    }

    private static int? FindPronounAntecedent(
        CorefMention mention, List<CorefCluster> clusters, List<int> lastSeen,
        Vocab.Vocab vocab, ILanguage lang, string[]? topicTokens = null)
    {
        // Surfaces outside the fixed English pronoun table, such as "this", return no antecedent
        // and so start a new cluster in ResolveFromMentions unless they are wh-words.
        if (PronounFeatures(mention.Surface) is not { } feats) return null;
        int? bestIdx = null;
        long bestScore = long.MinValue;
        // A reflexive singular neuter object pronoun ("itself") binds only to a
        // cluster that is already mentioned in the same sentence.
        bool reflexiveObject = mention.Role == MentionRole.Object
            && feats.Reflexive
            && feats.Number == Number.Singular
            && feats.Gender == Gender.Neuter;
        // Gendered pronouns get a strong bonus for the cluster whose canonical
        // words best overlap the passage topic.
        int topicCluster = feats.Gender switch
        {
            Gender.Masculine or Gender.Feminine => BestTopicCluster(clusters, topicTokens),
            _ => -1,
        };
        for (int i = 0; i < clusters.Count; i++)
        {
            var c = clusters[i];
            // InferNumber reads only the canonical (first) surface, so a cluster's number is fixed
            // by how it was first mentioned.
            var cg = InferNumber(c.Canonical);
            // A plural-looking person name without " and " (e.g. a surname ending
            // in 's') is treated as singular.
            if (cg == Number.Plural
                && !c.Canonical.Contains(" and ", StringComparison.Ordinal)
                && ClusterIsPersonCandidate(c, vocab, lang))
            {
                cg = Number.Singular;
            }
            if (cg != feats.Number) continue;
            // A gendered pronoun may still bind to a cluster of Unknown gender that has person
            // evidence. Such a cluster then gets no gender-tier bonus, because the 1,000,000 bonus
            // needs an exact gender match.
            if (feats.Gender is Gender.Masculine or Gender.Feminine && c.Gender != feats.Gender
                // a cluster with Unknown gender but clear person evidence
                // (proper name, kind-anchor noun like "neighbor"/"gentleman")
                // can still be the referent of a 3rd-person "he" / "she".
                && !(c.Gender == Gender.Unknown && ClusterIsPersonCandidate(c, vocab, lang))) continue;
            // A singular neuter pronoun like "it" never binds to a Person-typed cluster.
            if (feats.Gender == Gender.Neuter && feats.Number == Number.Singular
                && c.Type == EntityType.Person)
            {
                continue;
            }
            // reflexiveObject covers only a reflexive singular neuter object pronoun ("itself"), not
            // plain "it". Such a pronoun needs a cluster that already has a mention in the same
            // sentence.
            if (reflexiveObject
                && !c.Mentions.Any(m => m.SentenceIdx == mention.SentenceIdx))
            {
                continue;
            }
            // A non-reflexive object pronoun ("him") never corefers with the
            // subject of its own sentence: skip clusters that already have a
            // subject mention in the SAME sentence, otherwise "mary gave him"
            // resolves `him` to Mary.
            if (mention.Role == MentionRole.Object
                && !feats.Reflexive
                && c.Mentions.Any(m => m.SentenceIdx == mention.SentenceIdx
                    && m.Role == MentionRole.Subject))
                continue;
            // A nominal subject cluster already used in the current sentence cannot antecede its own subject pronoun. Skip; caller falls through to no-antecedent rather than picking the subject as its own referent.
            if (mention.Role == MentionRole.Subject
                && c.Mentions.Any(m => m.SentenceIdx == mention.SentenceIdx
                    && m.Role == MentionRole.Subject
                    && m.Kind == MentionKind.Nominal))
                continue;
            // Known genders on both sides must agree.
            if (feats.Gender != Gender.Unknown && c.Gender != Gender.Unknown && feats.Gender != c.Gender)
                continue;
            // Recency weight from the sentence gap to the cluster's last mention.
            int gap;
            if (c.Mentions.Count > 0)
            {
                int maxGap = 0;
                int sentIdx = mention.SentenceIdx;
                var mentionsList = c.Mentions;
                int lastMentionSentIdx = mentionsList[^1].SentenceIdx;
                // maxGap is 0, so this is the sentence distance clamped at zero. For a pronoun in
                // sentence 5 and a cluster last mentioned in sentence 2, the gap is 3.
                gap = Math.Max(maxGap, sentIdx - lastMentionSentIdx);
            }
            else
            {
                gap = int.MaxValue;
            }
            // Gap 0–4 gives a multiplier of 10, gap 5–19 gives 1, and a larger gap gives 0, so
            // far-back clusters lose their subject and gender bonuses and compete on recency
            // alone. A gap can be negative only if a cluster's last mention lies in a later
            // sentence, which sequential processing does not produce, so in practice it lands in
            // the first band.
            long forwardBonus = gap <= 4 ? 10
                : gap <= 19 ? 1
                : 0;
            // Score is built in tiers so each bonus outranks the one below it: recency (lastSeen,
            // at most the mention count), then subject parallelism (100,000 × bonus), then gender
            // match (1,000,000 × bonus), then the topic cluster (1,000,000,000). For example, a
            // gender-matched cluster last seen 2 sentences back with a subject last mention scores
            // lastSeen + 1,000,000 + 10,000,000 = about 11,000,000, which beats any cluster with
            // only recency and subject bonuses.
            long score = lastSeen[i];
            if (c.Mentions.Count > 0)
            {
                // Subject-binding parallelism: prefer clusters whose most recent mention was a subject, so that a possessive-seeded cluster does not win on recency alone.
                var lastMention = c.Mentions[^1];
                if (lastMention.Role == MentionRole.Subject || lastMention.Role == MentionRole.SubordSubject)
                    score += 100_000 * forwardBonus;
            }
            if ((feats.Gender is Gender.Masculine or Gender.Feminine) && c.Gender == feats.Gender)
                score += 1_000_000 * forwardBonus;
            if (i == topicCluster)
                score += 1_000_000_000;  // topical cluster
            // A subject or possessive "it"/"its" leans toward a topical non-person cluster. The
            // bonus of 1,500,000 beats a single gender-tier bonus at multiplier 1 but not the
            // 1,000,000,000 topic bonus, which only gendered pronouns receive.
            if (feats.Gender == Gender.Neuter && feats.Number == Number.Singular
                && ClusterIsTopic(c, topicTokens)
                && (mention.Role is MentionRole.Subject or MentionRole.Possessor))
                score += 1_500_000;
            // Strict greater-than means that on a tied score the lower cluster index, the one
            // created earlier, wins.
            if (score > bestScore)
            {
                bestScore = score;
                bestIdx = i;
            }
        }
        return bestIdx;
    }
}
