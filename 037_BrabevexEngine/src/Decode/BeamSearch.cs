namespace Brabevex.Engine.Decode;

using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

/// <summary>
/// The span search proper — diary/0135-0210.
/// Instead of picking one next-token at a time greedily, maintain <c>BeamWidth</c>
/// partial readings, extend each with the next-tokens drawn from the n-gram
/// cascade, score every candidate (see <see cref="Beam"/>), sample <c>BeamWidth</c>
/// of them and repeat until every beam is terminal, every beam has reached
/// <see cref="ComposerKnobs.MaxSentences"/>, or every beam has reached the token cap.
/// The per-token score makes longer readings comparable.
///
/// The optional <c>suppress</c> set is Diverse's diversity mechanism: it is handed
/// to the repeat check used when ranking, so a reading that re-uses a suppressed
/// term sorts behind readings that do not.
/// </summary>
public static class BeamSearch
{
    public sealed record Context(Vocab Vocab, CompoundStore Compounds, ILanguage Language);

    /// <summary>Search inputs bundled — <paramref name="LeadPath"/>/<paramref name="RelationTermIds"/>/<paramref name="TripleValueIds"/> are Focus's addition for the <c>STATEMENT</c> path (0609-0240, 0306-1420); empty/null leaves the normal pipeline unchanged. <paramref name="PronounAnchor"/> is 0248-1637's continuity term for pronoun subjects (latest non-pronoun from a prior sentence).
    /// The two proximity maps (0722-2015) give each focus term a bonus K/(1+hop) by its hop distance from the subject; mapped in full, fading with distance, no floor.</summary>
    /// <param name="TripleProximity">0828-1315/0828-1945: proximity-from-subject map over the expanded triple-value set (the noun arguments) rather than the relation-term set (the connectors). Its bonus applies only when <see cref="ComposerKnobs.TripleAnchor"/> is set and from the second sentence on.</param>
    public sealed record Input(
        IReadOnlyList<TokenId> Seed,
        TokenId Subject,
        TokenId? PronounAnchor,
        IReadOnlyList<TokenId> LeadPath,
        IReadOnlyList<uint> RelationTermIds,
        IReadOnlyDictionary<uint, uint> RelationProximity,
        IReadOnlyList<uint> TripleValueIds,
        IReadOnlyDictionary<uint, uint> TripleProximity,
        IReadOnlyList<(Article A, float W)> Sources,
        ComposerKnobs Knobs);

    /// <summary>runBeamSearch with no suppression — the back-compat entry point.</summary>
    public static Beam? RunBeamSearch(Input input, Context ctx)
        => RunBeamSearchSuppressed(input, ctx, new HashSet<ulong>());

    /// <summary>runBeamSearch with a <paramref name="suppress"/> set (Diverse preset diversity; F130): a reading whose repeat check hits <paramref name="suppress"/> ranks behind readings that do not, but may still win if nothing else is available.
    /// Returns the best-ranked reading, or <c>null</c> when there is none.</summary>
    public static Beam? RunBeamSearchSuppressed(Input input, Context ctx, IReadOnlySet<ulong> suppress)
    {
        // The best entry from the ranked list; an empty list gives null.
        var ranked = RunBeamSearchRanked(input, ctx, suppress, maxResults: 1);
        return ranked.Count > 0 ? ranked[0] : null;
    }

    /// <summary>
    /// Runs the search and returns the readings ranked: repeat-free readings first, then
    /// more completed sentences (capped at <see cref="ComposerKnobs.MaxSentences"/>), then
    /// higher per-token score. At most <paramref name="maxResults"/> are returned when it is positive.
    /// </summary>
    public static IReadOnlyList<Beam> RunBeamSearchRanked(
        Input input, Context ctx, IReadOnlySet<ulong> suppress, int maxResults)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(suppress);

        var beams = new List<Beam> { Beam.FromSeed(input.Seed) };
        var finished = new List<Beam>();
        var leadSurfaces = new HashSet<uint>();
        foreach (var leadTok in input.LeadPath)
            leadSurfaces.Add(leadTok.SurfaceId);

        while (beams.Count > 0)
        {
            bool allTerminal = true;
            bool allReachedBound = true;
            bool allReachedToken = true;
            foreach (var b in beams)
            {
                if (!b.Terminal)
                    allTerminal = false;
                if (b.Sentences < input.Knobs.MaxSentences)
                    allReachedBound = false;
                // Once every live beam reaches 60 tokens the loop stops; this hard cap bounds the
                // search even when no beam ever emits a terminal.
                if (b.Seq.Count < 60)
                    allReachedToken = false;
            }

            if (allTerminal || allReachedBound || allReachedToken)
                break;

            var expanded = new List<Beam>();
            foreach (var beam in beams)
            {
                if (beam.Terminal)
                    continue;
                // A beam that already has enough sentences is carried over unchanged, so it keeps
                // its place in the pool without being extended or scored again.
                if (beam.Sentences >= input.Knobs.MaxSentences)
                {
                    expanded.Add(beam);
                    continue;
                }
                // A beam at the token cap is frozen as terminal instead of extended, so it still
                // competes in sampling but never grows past 60.
                if (beam.Seq.Count >= 60)
                {
                    expanded.Add(beam.SnapshotTerminal());
                    continue;
                }

                var lastMaybe = beam.Last();
                bool reachedTerminalAlready = lastMaybe is not null && BeamHelpers.IsTokenTerminal(lastMaybe.Value, ctx.Vocab, ctx.Language);

                // Right after a sentence ends, the next token is forced to the topic term, so
                // every new sentence opens on the subject or its pronoun anchor.
                bool anchorTopic =
                    input.Knobs.TopicAnchor
                    && reachedTerminalAlready
                    && beam.Sentences < input.Knobs.MaxSentences;

                int lastTerminalIndex = -1;
                for (int ti = beam.Seq.Count - 1; ti >= 0; ti--)
                {
                    if (BeamHelpers.IsTokenTerminal(beam.Seq[ti], ctx.Vocab, ctx.Language))
                    {
                        lastTerminalIndex = ti;
                        break;
                    }
                }

                int postTerminalCount = lastTerminalIndex >= 0
                    ? beam.Seq.Count - (lastTerminalIndex + 1)
                    : beam.Seq.Count;
                // Fewer than 3 tokens since the last terminal (or since the start) blocks a
                // terminal candidate below, which keeps one- and two-token sentences from forming.
                bool noTerminalSince =
                    postTerminalCount < 3;

                int? leadMatchIdx = BeamScoring.LeadMatchPosition(beam.Seq, input.LeadPath);
                uint? leadCandidateSurface = null;
                TokenId? leadCandidateToken = null;
                if (leadMatchIdx is int lmi && lmi + 1 < input.LeadPath.Count)
                {
                    leadCandidateToken = input.LeadPath[lmi + 1];
                    leadCandidateSurface = leadCandidateToken.Value.SurfaceId;
                }

                List<(TokenId Cand, float PerToken)> scored;
                if (anchorTopic)
                {
                    // The first two sentences restate the subject; later ones use the pronoun
                    // anchor when one is given, else fall back to the subject.
                    var topic = beam.Sentences < 2 ? input.Subject : input.PronounAnchor ?? input.Subject;
                    scored = new List<(TokenId, float)> { (topic, 1.0f) };
                }
                else
                {
                    List<(TokenId Cand, float Weight)> candidates = NgramCascade.CascadeCandidates(beam.Seq, input.Sources);
                    // The next lead-path token is injected with weight 1.0 when the cascade did
                    // not offer it, so the lead path can always be followed.
                    if (leadCandidateSurface is uint lcs)
                    {
                        bool leadAlready = false;
                        foreach (var (cand, _) in candidates)
                            if (cand.SurfaceId == lcs)
                            {
                                leadAlready = true;
                                break;
                            }
                        if (!leadAlready && leadCandidateToken is TokenId tokenToAdd)
                            candidates.Add((tokenToAdd, 1.0f));
                    }

                    scored = new List<(TokenId Cand, float PerToken)>(candidates.Count);
                    foreach (var (cand, weight) in candidates)
                    {
                        bool keep = true;
                        // The lead candidate bypasses the noise filter, but it still has to pass
                        // the cycle and short-sentence checks.
                        if (leadCandidateSurface is not uint lcs2
                            || cand.SurfaceId != lcs2)
                        {
                            if (BeamScoring.IsNoiseCandidate(cand, ctx.Vocab, ctx.Language))
                                keep = false;
                        }
                        if (keep && BeamScoring.CreatesCycle(beam, cand))
                            keep = false;
                        if (keep && noTerminalSince && BeamHelpers.IsTokenTerminal(cand, ctx.Vocab, ctx.Language))
                            keep = false;
                        if (keep)
                            scored.Add((cand, weight));
                    }
                }

                // With no usable candidate the beam is frozen as terminal rather than dropped, so
                // it can still be ranked at the end.
                if (scored.Count == 0)
                {
                    expanded.Add(beam.SnapshotTerminal());
                    continue;
                }

                float sum = 0;
                foreach (var (_, w) in scored)
                    sum += w;
                // The floor keeps the log below finite if the weights sum to zero or nearly so.
                if (sum < 1e-6f)
                    sum = 1e-6f;

                int tokenCount = beam.Seq.Count;
                // The terminal bonus ramps from 0 at 20 tokens to 8 at 60, e.g. 40 tokens gives 8
                // * 20/40 = 4, pushing long readings to close a sentence.
                float fillFloor = tokenCount < 20
                    ? 0f
                    : 8f
                      * MathF.Min(
                          1f,
                          (float)(tokenCount - 20)
                          / Math.Max(1, 40));

                foreach (var (cand, w) in scored)
                {
                    float logp = MathF.Log(w / sum);
                    float repeat = BeamScoring.RepetitionPenalty(beam, cand);
                    // The length penalty grows with every token already in the beam, e.g. 0.02 *
                    // 30 = 0.6 at 30 tokens.
                    float fallone = 0.02f * beam.Seq.Count;
                    bool isTerminal = BeamHelpers.IsTokenTerminal(cand, ctx.Vocab, ctx.Language);
                    float fill = isTerminal ? fillFloor : 0f;

                    float rep = 0f;
                    // Following the lead path earns a flat +10, which outweighs most
                    // log-probability differences.
                    if (leadMatchIdx is int idx && idx + 1 < input.LeadPath.Count)
                    {
                        var next = input.LeadPath[idx + 1];
                        if (next.SurfaceId == cand.SurfaceId)
                            rep = 10f;
                    }

                    float relRel = 0f;
                    // The relation bonus is 6/(1+hop), e.g. 6 at hop 0 and 2 at hop 2; it is
                    // skipped when the term was used within the last 12 tokens, so one connector
                    // is not rewarded over and over.
                    if (input.RelationTermIds.Count > 0
                        && !BeamScoring.RelationRecentlyUsed(beam, cand, 12)
                        && input.RelationProximity.TryGetValue(cand.SurfaceId, out uint relRelHop))
                        relRel = 6f / (1f + relRelHop);

                    float tripRel = 0f;
                    // The triple bonus uses the same 6/(1+hop) fade but only from the second
                    // sentence on, leaving the first sentence to the subject.
                    if (input.Knobs.TripleAnchor && input.TripleValueIds.Count > 0
                        && beam.Sentences >= 1
                        && input.TripleProximity.TryGetValue(cand.SurfaceId, out uint tripRelHop))
                        tripRel = 6f / (1f + tripRelHop);

                    float cohBonus = 0f;
                    if (input.Knobs.TopicCohesion > 0f
                        && leadSurfaces.Contains(cand.SurfaceId))
                        cohBonus = input.Knobs.TopicCohesion * 3f;

                    float scoreDelta =
                        logp - repeat - fallone + fill + rep + relRel + tripRel + cohBonus;
                    var child = beam.ExtendedWith(cand, scoreDelta, isTerminal);
                    // Each child that closes a sentence is also saved as a finished snapshot, so a
                    // good ending survives even if sampling later drops its beam.
                    if (isTerminal && child.Sentences >= 1)
                        finished.Add(child.SnapshotTerminal());
                    expanded.Add(child);
                }
            }

            // Sampling draws BeamWidth beams from all the children, so the pool stays bounded
            // while lower-scored readings can still survive.
            beams = Sampling.Sample(
                expanded,
                input.Knobs.BeamWidth,
                input.Knobs.Temperature,
                input.Knobs.TopP);
        }

        // Beams still live when the loop stops are ranked along with the finished snapshots.
        finished.AddRange(beams);

        int target = input.Knobs.MaxSentences;
        finished.Sort((a, b) =>
        {
            // Readings whose repeat check fails sort last; the suppress set takes part in this
            // check, so Diverse's suppressed terms lower a reading's rank without removing it.
            bool ar = BeamScoring.BeamHasRepeat(a, ctx.Vocab, ctx.Compounds, ctx.Language, suppress);
            bool br = BeamScoring.BeamHasRepeat(b, ctx.Vocab, ctx.Compounds, ctx.Language, suppress);

            if (ar != br)
                return ar ? 1 : -1;

            // Sentence counts are capped at the target, so going over MaxSentences earns nothing
            // extra and ties are settled by per-token score.
            int ae = Math.Min(a.Sentences, target);
            int be = Math.Min(b.Sentences, target);
            if (ae != be)
                return be.CompareTo(ae);
            return b.PerTokenScore().CompareTo(a.PerTokenScore());
        });

        // A non-positive maxResults returns the whole ranked list.
        if (maxResults > 0 && finished.Count > maxResults)
            finished.RemoveRange(maxResults, finished.Count - maxResults);

        return finished;
    }
}
