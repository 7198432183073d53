using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Grammar;

/// <summary>
/// Context-sensitive class resolution. Produces, per token, each competing
/// <see cref="OpClass"/> with a confidence and the rule that produced it:
///
/// <list type="number">
///   <item><description>the lexical prior (<see cref="Prior"/>): every word's
///   single starting vote;</description></item>
///   <item><description>position: a promotable token after a modal auxiliary,
///   or between a subject marker and an object marker, behaves as a verb;</description></item>
///   <item><description>collocation: with an n-gram oracle, an Unknown or
///   common-noun token between subject-like and object-like slots that is
///   followed by determiners more often than preceded by them is a verb;</description></item>
///   <item><description>morphology: an Unknown-class, non-participle adverb
///   form is an adverb; such a word between a determiner/possessive and a
///   noun head is an adjective.</description></item>
/// </list>
///
/// A vote/confidence tie keeps the earliest-cast vote, so the prior survives.
/// </summary>
public static class ClassResolver
{
    /// <summary>
    /// Zero is the floor: every other pass votes above it, so any added vote beats the prior, and
    /// the clarity-gap logic treats votes at or below this value as the prior.
    /// </summary>
    private const float PriorConfidence = 0.0f;
    /// <summary>
    /// Below the collocation vote's 0.5, so only this adjective vote loses to collocation; a
    /// positional 0.9 or adverb 0.95 vote also outranks it.
    /// </summary>
    private const float MorphologyAdjectiveConfidence = 0.4f;
    private const float CollocationConfidence = 0.5f;
    /// <summary>
    /// Above collocation (0.5) and below the adverb-form vote (0.95), so a morphology adverb
    /// overrides a positional verb on the same token.
    /// </summary>
    private const float PositionalConfidence = 0.9f;
    private const float MorphologyAdverbConfidence = 0.95f;

    /// <summary>
    /// The collocation pass's minimum forward count (determiners following the
    /// token) before its vote is cast.
    /// </summary>
    private const ulong MinObjectTaking = 1UL;

    /// <summary>
    /// Resolves one request's run into same-length per-token classes.
    /// <paramref name="oracle"/> is optional: when null (or empty) the
    /// collocation pass is skipped entirely and only the prior and the
    /// positional/morphology votes run. <paramref name="clarityGaps"/> is
    /// optional too: when non-null, every token whose non-prior votes name
    /// more than one class is recorded to that store as a clarity gap, with
    /// the competing classes and the class that won. Recording never feeds
    /// back into this resolution.
    /// </summary>
    public static OpClass[] Resolve(IReadOnlyList<TokenId> tokens, Vocab.Vocab vocab, CompoundStore compounds, ILanguage language, INgramOracle? oracle = null, ClarityGapStore? clarityGaps = null)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(vocab);
        ArgumentNullException.ThrowIfNull(compounds);
        ArgumentNullException.ThrowIfNull(language);

        // Prior vote first, in fixed token order: on a vote/confidence tie
        // Winners keeps the earliest-cast slot, so the prior survives.
        var votes = new List<Vote>[tokens.Count];
        for (var i = 0; i < tokens.Count; i++)
        {
            // Capacity 2 fits the prior plus one pass's vote, the usual most; more votes just grow
            // the list.
            votes[i] = new List<Vote>(2) { new(Prior(tokens[i], vocab, compounds, language), PriorConfidence, "prior") };
        }

        // Each pass reads winners recomputed after the previous pass, so a verb promoted by
        // position can make its neighbour fail the collocation slot tests.
        var winners = Winners(votes);
        PromoteVerbsByPosition(tokens, winners, votes, vocab, language);

        // An empty oracle returns no counts, so running the pass would only cost lookups.
        if (oracle is not null && !oracle.IsEmpty)
        {
            winners = Winners(votes);
            PromoteVerbsByCollocation(tokens, winners, votes, vocab, language, oracle);
        }

        winners = Winners(votes);
        // Morphology runs last and reads the classes after position and collocation; its adjective
        // test depends on neighbours already promoted.
        PromoteByMorphology(tokens, winners, votes, vocab, language);

        var result = Winners(votes);

        if (clarityGaps is not null)
        {
            RecordClarityGaps(tokens, votes, result, vocab, clarityGaps);
        }

        return result;
    }

    /// <summary>
    /// Records each conflicted token of this query to
    /// <paramref name="gaps"/> (see <see cref="Resolve"/>'s clarityGaps param
    /// for the gap definition). One record call per such token.
    /// </summary>
    private static void RecordClarityGaps(IReadOnlyList<TokenId> tokens, List<Vote>[] votes, OpClass[] result, Vocab.Vocab vocab, ClarityGapStore gaps)
    {
        for (var i = 0; i < votes.Length; i++)
        {
            var slot = votes[i];
            var first = OpClass.Unknown;
            var seenFirst = false;
            var conflict = false;
            foreach (var v in slot)
            {
                // The prior vote carries zero confidence and does not count.
                if (v.Confidence <= PriorConfidence) continue;
                if (!seenFirst)
                {
                    first = v.Class;
                    seenFirst = true;
                }
                else if (v.Class != first)
                {
                    conflict = true;
                }
            }
            // A single non-prior vote, or several naming one class, is agreement and is not
            // recorded.
            if (!conflict) continue;
            var surface = vocab.Surface(tokens[i].SurfaceId);
            gaps.Record(surface, DescribeConflict(slot, result[i]));
        }
    }

    /// <summary>
    /// Distinct non-prior classes that entered this token's competition,
    /// first-cast order, plus what actually won — the clarity-gap record's
    /// description.
    /// </summary>
    private static string DescribeConflict(List<Vote> slot, OpClass chosen)
    {
        var distinct = new List<string>();
        foreach (var v in slot)
        {
            if (v.Confidence <= PriorConfidence) continue;
            var name = v.Class.ToString();
            if (!distinct.Contains(name)) distinct.Add(name);
        }
        return $"competing classes: {string.Join(", ", distinct)}; chose {chosen}";
    }

    private static OpClass[] Winners(List<Vote>[] votes)
    {
        var result = new OpClass[votes.Length];
        for (var i = 0; i < votes.Length; i++)
        {
            var slot = votes[i];
            // The prior is always at index 0, so every slot is non-empty.
            var best = slot[0];
            for (var v = 1; v < slot.Count; v++)
            {
                // Strict > keeps the earlier vote on equal confidence; changing to >= would let
                // later passes win ties.
                if (slot[v].Confidence > best.Confidence) best = slot[v];
            }
            result[i] = best.Class;
        }
        return result;
    }

    private static void PromoteVerbsByPosition(IReadOnlyList<TokenId> tokens, OpClass[] current, List<Vote>[] votes, Vocab.Vocab vocab, ILanguage language)
    {
        var n = current.Length;
        // Both rules need a left neighbour, so one token or none cannot be promoted.
        if (n < 2) return;
        for (var i = 0; i < n; i++)
        {
            if (!IsPromotable(current[i])) continue;
            // The word itself is checked by the language, so an Aux that is not modal does not
            // trigger promotion.
            var modalAux = i > 0 && current[i - 1] == OpClass.Aux
                && language.IsModalAux(vocab.Surface(tokens[i - 1].SurfaceId));
            var sva = i > 0 && i + 1 < n
                && IsSubjectMarker(current[i - 1]) && IsObjectMarker(current[i + 1]);
            if (!modalAux && !sva) continue;
            votes[i].Add(new Vote(OpClass.Verb, PositionalConfidence, "positional"));
        }
    }

    /// <summary>
    /// Votes Verb for an Unknown or common-noun token between a subject-like
    /// and an object-like slot when the oracle has seen it followed by a
    /// determiner more often than preceded by one, and at least
    /// <see cref="MinObjectTaking"/> times.
    /// </summary>
    private static void PromoteVerbsByCollocation(IReadOnlyList<TokenId> tokens, OpClass[] current, List<Vote>[] votes, Vocab.Vocab vocab, ILanguage language, INgramOracle oracle)
    {
        // The token needs neighbours on both sides, so at least three tokens are required.
        if (current.Length < 3) return;
        var determiners = new List<TokenId>();
        foreach (var surface in language.DeterminerSurfaces)
        {
            // Determiner surfaces are normalised to trimmed lower case before lookup; ones missing
            // from the vocabulary are skipped.
            if (vocab.TryGetId(surface.Trim().ToLowerInvariant(), out var id))
            {
                // The second argument is a constant 0 for every determiner, so each bigram is
                // looked up with the same value there.
                determiners.Add(TokenId.From(id, 0));
            }
        }
        // No encodable determiner: no pair can qualify and no tally can win.
        if (determiners.Count == 0) return;
        for (var i = 1; i + 1 < current.Length; i++)
        {
            if (current[i] == OpClass.Verb) continue;
            // Relies on enum order: only classes ordered at or before CommonNoun (Unknown and
            // common noun, as the summary says) pass.
            if (current[i] > OpClass.CommonNoun) continue;
            if (!IsSubjectIsh(current[i - 1])) continue;
            if (!IsObjectIsh(current[i + 1])) continue;
            var withDet = 0UL; var otherWays = 0UL;
            foreach (var d in determiners)
            {
                // Sums over all determiners. Example: two determiners with counts 3 and 0 after
                // the token and 1 and 1 before it give 3 against 2, so it votes Verb.
                withDet += oracle.Bigram(tokens[i], d);
                otherWays += oracle.Bigram(d, tokens[i]);
            }
            // Both must hold: with MinObjectTaking 1, a token never seen before a determiner gets
            // no vote even when otherWays is 0.
            if (withDet >= MinObjectTaking && withDet > otherWays)
            {
                votes[i].Add(new Vote(OpClass.Verb, CollocationConfidence, "collocation"));
            }
        }
    }

    private static void PromoteByMorphology(IReadOnlyList<TokenId> tokens, OpClass[] current, List<Vote>[] votes, Vocab.Vocab vocab, ILanguage language)
    {
        var n = current.Length;
        for (var i = 0; i < n; i++)
        {
            var surfaceId = tokens[i].SurfaceId;
            // Checks the vocabulary class, not the current winner, so only words unknown to the
            // vocabulary get morphology votes whatever earlier passes decided.
            if (vocab.Class(surfaceId) != OpClass.Unknown) continue;
            var s = vocab.Surface(surfaceId);
            // Participle forms are skipped here just as Prior keeps them Unknown.
            if (language.IsPastParticiple(s) || language.IsPresentParticiple(s)) continue;
            if (language.IsAdverbForm(s))
            {
                votes[i].Add(new Vote(OpClass.Adverb, MorphologyAdverbConfidence, "morph-adv"));
                continue;
            }
            // The adjective rule needs both neighbours, so first and last tokens can only receive
            // the adverb vote.
            if (i <= 0 || i + 1 >= n) continue;
            if (!IsNpOpener(current[i - 1]) || !IsNounHead(current[i + 1])) continue;
            votes[i].Add(new Vote(OpClass.Adjective, MorphologyAdjectiveConfidence, "morph-adj"));
        }
    }

    /// <summary>
    /// Slots a positional vote may overturn: Unknown, common nouns and
    /// adjectives. Closed reading-classes survive.
    /// </summary>
    private static bool IsPromotable(OpClass cls) => cls <= OpClass.CommonNoun || cls == OpClass.Adjective;

    private static bool IsNpOpener(OpClass cls) => cls == OpClass.Det || cls == OpClass.Poss;

    private static bool IsNounHead(OpClass cls) => cls == OpClass.CommonNoun || cls == OpClass.ProperNoun;

    private static bool IsSubjectMarker(OpClass cls)
        => cls == OpClass.ProperNoun || cls == OpClass.Pron;

    private static bool IsObjectMarker(OpClass cls)
        => cls == OpClass.Det || cls == OpClass.Poss
        || cls == OpClass.Pron;

    private static bool IsSubjectIsh(OpClass cls)
        => cls == OpClass.CommonNoun || cls == OpClass.ProperNoun || cls == OpClass.Pron;

    // A verb or adverb in the object slot does not qualify.
    private static bool IsObjectIsh(OpClass cls)
        => cls == OpClass.CommonNoun
        || cls == OpClass.ProperNoun
        || cls == OpClass.Adjective
        || cls == OpClass.Det
        || cls == OpClass.Poss
        || cls == OpClass.Pron;

    /// <summary>
    /// The prior for one token, before any votes: a compound is a common or
    /// proper noun by its display form; else the word's own vocabulary class;
    /// a still-Unknown word that is not a participle form falls to
    /// <see cref="OpClass.CommonNoun"/>, a participle form stays Unknown.
    /// </summary>
    public static OpClass Prior(TokenId t, Vocab.Vocab vocab, CompoundStore compounds, ILanguage language)
    {
        var surfaceId = t.SurfaceId;
        var compound = compounds.Get(surfaceId);
        if (compound is not null)
        {
            // Display heuristic: an uppercase first letter marks a proper noun.
            var display = compound.Display;
            // An empty or lower-case display form gives CommonNoun; only an upper-case first char
            // gives ProperNoun.
            return string.IsNullOrEmpty(display) || !char.IsUpper(display[0])
                ? OpClass.CommonNoun
                : OpClass.ProperNoun;
        }

        var morphologyClass = vocab.Class(surfaceId);
        if (morphologyClass != OpClass.Unknown)
        {
            return morphologyClass;
        }

        var surface = vocab.Surface(surfaceId);
        if (!language.IsPastParticiple(surface) && !language.IsPresentParticiple(surface))
        {
            return OpClass.CommonNoun;
        }

        // Reached only for participle forms whose vocabulary class was Unknown, so this returns
        // Unknown.
        return vocab.Class(surfaceId);
    }

    private readonly record struct Vote(OpClass Class, float Confidence, string Source);
}
