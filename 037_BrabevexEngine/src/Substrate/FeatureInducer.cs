using Brabevex.Engine.Compare;
using Brabevex.Engine.Lexicon;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Substrate;

/// <summary>
/// Feature induction: the governed, bounded, attested acquisition of lexical features from the
/// language data (A3d / ADR 12.b §12.b.4 — "induction over enumeration"). The engine reads the
/// substrate's own regularities instead of a frozen list, and every induced assignment is
/// stamped as an atom carrying a model-edition stamp and its attestation (induced, in the named
/// bucket; refinable on strictly more evidence over a later edition) — never frozen-as-true.
/// </summary>
/// <remarks>
/// Boundary (ADR 6 §6.3.2 / §6.3.3.1 / §6.5.1): q_semantic(core=None) stays None; nothing here
/// ever enters Core — these features stamp lexical content, a softly-earned set plus its
/// model-edition stamp. The discipline is preserved, not abolished: everything here is grounded
/// evidence under a model, attested and revisable on strictly more evidence — never an ontology.
/// </remarks>
public static class FeatureInducer
{
    /// <summary>
    /// Noun role scores must be strictly above this mean Jaccard overlap to earn a role bit.
    /// </summary>
    private const double RoleSlotFloor = 0.1;
    /// <summary>
    /// Verb role scores must be at or above this mean profile similarity to earn the marker.
    /// </summary>
    private const double VerbRoleSlotFloor = 0.34;

    /// <summary>The feature a coarse bucket's induction stamps; None for a bucket that has no induced feature (Mixed/Unknown).</summary>
    public static (LexFeature Feature, string? Bucket) KindFeatureOf(CoarseType type) => type switch
    {
        CoarseType.Person => (LexFeature.KindPerson, "person"),
        CoarseType.Place => (LexFeature.KindPlace, "place"),
        CoarseType.Thing => (LexFeature.KindThing, "thing"),
        CoarseType.Idea => (LexFeature.KindIdea, "idea"),
        _ => (LexFeature.None, null),
    };

    /// <summary>
    /// A3d kind induction (<see cref="KindTyped"/>): the kind a surface would earn, read from the
    /// curated kind lists first, then claim evidence, then distributional similarity (see
    /// <see cref="EntityTyper.TypeOf"/> — the same precedence used at query time). Returns
    /// (None, null) when the surface has no kind signal; otherwise the kind feature plus its
    /// confidence (the mean distributional similarity to the kind's anchors). This is candidate
    /// generation only (ADR 6.3.3); the caller stamps nothing directly.
    /// </summary>
    public static (LexFeature Feature, string? Bucket, double Confidence) InduceKind(EntityTyper.Context ctx, string surface)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(surface);
        var type = EntityTyper.TypeOf(ctx, surface);
        var (feature, bucket) = KindFeatureOf(type);
        if (feature == LexFeature.None) return (LexFeature.None, null, 0.0);
        return (feature, bucket, DistributionalConfidence(ctx, surface, type));
    }

    /// <summary>
    /// In-place kind induction over the whole vocabulary: every id that carries no curated kind, no
    /// claim-evidence kind and no inflection-family kind gets the distributional kind — the same
    /// <see cref="EntityTyper.TypeOf"/> precedence, resolved ONCE over hoisted centroids (per-surface
    /// re-centroiding would be a cross product of vocabulary × anchors × dimension). Idempotent.
    /// Returns the number of ids stamped; the caller owns the model-edition bump.
    /// </summary>
    public static int StampInducedKinds(EntityTyper.Context ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        var anchors = EntityTyper.BuildAnchors(ctx);
        var stamped = 0;
        for (var i = 0; i < ctx.Vocab.Count; i++)
        {
            var id = (uint)i;
            var features = ctx.Vocab.Features(id);
            // An id that already has any kind bit, curated or earlier induced, is skipped; this is
            // what makes repeated runs stamp nothing new.
            if ((features & (LexFeature.KindPerson | LexFeature.KindPlace | LexFeature.KindThing | LexFeature.KindIdea | LexFeature.KindEvent)) != 0) continue;
            // An id with a kind bucket but no kind bit is also left alone, so earlier bucket
            // assignments are never overwritten.
            if (!string.IsNullOrEmpty(ctx.Vocab.KindBucket(id))) continue;
            var surface = ctx.Vocab.Surface(id);
            if (string.IsNullOrEmpty(surface)) continue;
            // Anchors are built once before the loop and passed in; rebuilding them per surface
            // would repeat the centroid work for every vocabulary entry.
            var (kindFeature, bucket) = KindFeatureOf(EntityTyper.TypeWith(ctx, anchors, surface));   // classify once: the feature and its bucket derive from the same call
            if (kindFeature == LexFeature.None) continue;   // no distributional kind — attestation, not invention
            ctx.Vocab.OrFeatures(id, kindFeature);
            if (bucket is not null) ctx.Vocab.SetKindBucket(id, bucket);    // induced kind has bucket parity with a curated/KB kind (pronoun-rung gate)
            stamped++;
        }
        return stamped;
    }

    /// <summary>Mean distributional similarity of the surface's tail token to the other anchors of its type; 0 when there is no evidence.</summary>
    private static double DistributionalConfidence(EntityTyper.Context ctx, string surface, CoarseType type)
    {
        // noqa:nosemantic — evidence key lookup (mirrors TypeOf's): the surface's tail token names the induction candidate.
        var key = surface.Trim().ToLowerInvariant();
        // Only the last space-separated token is looked up, so a surface like "new york" is scored
        // as "york".
        var space = key.LastIndexOf(' ');
        if (space >= 0) key = key[(space + 1)..];
        if (!ctx.Vocab.TryGetId(key, out var id) || !ctx.Windowed.Has(id)) return 0.0;
        // Anchors are rebuilt on each call here, unlike the hoisted set used in StampInducedKinds.
        if (!EntityTyper.BuildAnchors(ctx).TryGetValue(type, out var members)) return 0.0;
        double sum = 0;
        var count = 0;
        foreach (var m in members)
        {
            // The surface's own id is left out so it cannot raise its confidence through
            // self-similarity.
            if (m == id) continue;
            sum += ctx.Windowed.Similarity(id, m);
            count++;
        }
        // With no other anchor members the confidence is 0 rather than a division by zero.
        return count > 0 ? sum / count : 0.0;
    }

    /// <summary>Induce the subtractive-negation slot feature from the language data: the syntactic role IS the slot. Callers read the
    /// induced marker only above the attestation floor, using <see cref="InduceVerbRole"/> for verb heads.
    /// Slot-share attestation — the share of a word's object-position slot occurrences (word used as this noun's head) that lie within
    /// an established cluster of marker heads' demonstrated use (the atom is already syntactically typed by this slot; a clean negation
    /// marker fills it in essentially all of its uses, a shared noun lands below the floor). Comparing this form's profile to the verb
    /// heads never supplies the role. Returns (role mask, confidence); the caller stamps
    /// through ApplyInducedRoleFeatures. Other role bits are the same extensibility rung — add a bit, a profile function, and an anchor
    /// cluster.</summary>
    public static (LexFeature Feature, double Confidence) InduceRole(EntityTyper.Context ctx, string surface)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(surface);
        var profiles = BuildObjectVerbProfiles(ctx.Grammar);
        var anchorsByRole = CollectRoleAnchors(ctx, profiles);
        return InduceRoleWith(profiles, anchorsByRole, HeadOf(surface));
    }

    /// <summary>In-place role induction over the whole vocabulary (the KindTyped shape): every noun atom used in an object position gets
    /// its induced role mask. Only the object-position ('did') profile is built — 'is' predicates describe qualities (x is
    /// exceptional), and mixing them in dilutes the signature exactly where marker overlap is thinnest. Idempotent; returns the number of
    /// atoms stamped, the caller owns the model-edition bump.</summary>
    public static int StampInducedRoles(EntityTyper.Context ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        var profiles = BuildObjectVerbProfiles(ctx.Grammar);
        // With no object-position records there is nothing to compare, so the sweep stamps
        // nothing.
        if (profiles.Count == 0) return 0;
        var anchorsByRole = CollectRoleAnchors(ctx, profiles);
        // Without any word already carrying a role bit there are no clusters to compare against,
        // so nothing is induced.
        if (anchorsByRole.Count == 0) return 0;
        var mask = RoleMask();
        var stamped = 0;
        for (var i = 0; i < ctx.Vocab.Count; i++)
        {
            var id = (uint)i;
            var head = HeadOf(ctx.Vocab.Surface(id));
            // Only heads seen as a verb object are considered; other vocabulary has no profile.
            if (head.Length == 0 || !profiles.ContainsKey(head)) continue;
            // Features are read by head, so every vocab id with that head is skipped once the head
            // carries any role bit.
            if ((VocabFeatureMath.FeaturesOf(ctx.Vocab, head) & mask) != 0) continue;
            var (feature, _) = InduceRoleWith(profiles, anchorsByRole, head);
            if (feature == LexFeature.None) continue;
            ctx.Vocab.OrFeatures(id, feature);
            stamped++;
        }
        return stamped;
    }

    /// <summary>All role bits — the established induction markers and slot bits as the stamping sweep's single gate.</summary>
    private static LexFeature RoleMask()
    {
        var mask = LexFeature.None;
        foreach (var bit in RoleBits) mask |= bit;
        return mask;
    }

    /// <summary>Induce a verb's relation-slot marker role (stage a) from substrate-derived event profiles.</summary>
    public static (LexFeature Feature, double Confidence) InduceVerbRole(EntityTyper.Context ctx, string verb)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(verb);
        var profiles = VerbProfiles.BuildByVerb(ctx.Grammar, null);
        return InduceVerbRoleWith(profiles, CollectVerbAnchors(ctx, profiles), HeadOf(verb));
    }

    /// <summary>In-place verb-role induction: profile similarity to the established modification-role verbs (which the data carries)
    /// above the floor earns the marker role. Idempotent; the caller owns the model-edition bump.</summary>
    public static int StampInducedVerbRoles(EntityTyper.Context ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        var profiles = VerbProfiles.BuildByVerb(ctx.Grammar, null);
        if (profiles.Count == 0) return 0;
        var anchors = CollectVerbAnchors(ctx, profiles);
        if (anchors.Count == 0) return 0;
        var stamped = 0;
        for (var i = 0; i < ctx.Vocab.Count; i++)
        {
            var id = (uint)i;
            var head = HeadOf(ctx.Vocab.Surface(id));
            if (head.Length == 0 || !profiles.ContainsKey(head)) continue;
            // Verbs already carrying the marker are skipped; they are also the anchors.
            if ((VocabFeatureMath.FeaturesOf(ctx.Vocab, head) & LexFeature.SubtractiveMarker) != 0) continue;
            var (feature, _) = InduceVerbRoleWith(profiles, anchors, head);
            if (feature == LexFeature.None) continue;
            ctx.Vocab.OrFeatures(id, feature);
            stamped++;
        }
        return stamped;
    }

    /// <summary>Established verb marker heads whose profiles are populated — the chemologist's mechanism-anchor set.</summary>
    private static List<string> CollectVerbAnchors(EntityTyper.Context ctx, Dictionary<string, HashSet<string>> profiles)
    {
        var anchors = new List<string>();
        foreach (var head in profiles.Keys)
        {
            // The Contains check keeps one entry per head, since several vocab ids can share a
            // head.
            if ((VocabFeatureMath.FeaturesOf(ctx.Vocab, head) & LexFeature.SubtractiveMarker) != 0 && !anchors.Contains(head)) anchors.Add(head);
        }
        return anchors;
    }

    /// <summary>Shared verb-role induction step: profile similarity to the established modification-role verbs, above the floor.</summary>
    private static (LexFeature Feature, double Confidence) InduceVerbRoleWith(Dictionary<string, HashSet<string>> profiles, List<string> anchors, string head)
    {
        if (head.Length == 0 || !profiles.TryGetValue(head, out var profile) || profile.Count == 0) return (LexFeature.None, 0d);
        double sum = 0d;
        var n = 0;
        double score;
        foreach (var anchor in anchors)
        {
            // A verb is not compared with itself, so an anchor is scored only against the other
            // anchors.
            if (anchor == head) continue;
            sum += VerbProfiles.Similarity(head, anchor, profiles);
            n++;
        }
        // When the only anchor is the head itself there is no evidence and no role.
        if (n == 0) return (LexFeature.None, 0d);
        score = sum / n;
        // Example: similarities 0.5 and 0.2 to two anchors average 0.35, which passes the 0.34
        // floor.
        return score >= VerbRoleSlotFloor ? (LexFeature.SubtractiveMarker, score) : (LexFeature.None, 0d);
    }

    /// <summary>Shared role-induction step — score one noun form (by its head) against every role cluster, strongest-above-floor wins.</summary>
    private static (LexFeature Feature, double Confidence) InduceRoleWith(Dictionary<string, HashSet<string>> profiles, Dictionary<LexFeature, List<string>> anchorsByRole, string head)
    {
        if (head.Length == 0 || !profiles.TryGetValue(head, out var profile) || profile.Count == 0) return (LexFeature.None, 0d);
        var best = LexFeature.None;
        // Starting the best score at the floor means a role wins only with a strictly higher mean,
        // and the first of two tied roles keeps the win.
        var bestScore = RoleSlotFloor;   // strictly above the floor — an equal tie is not attestation
        foreach (var (bit, anchors) in anchorsByRole)
        {
            double sum = 0d;
            var n = 0;
            foreach (var anchor in anchors)
            {
                if (anchor == head) continue;
                // An anchor missing from the profiles adds 0 but still counts in n, lowering the
                // mean.
                sum += Jaccard(profile, profiles.GetValueOrDefault(anchor));
                n++;
            }
            if (n == 0) continue;
            var score = sum / n;
            if (score > bestScore) { best = bit; bestScore = score; }
        }
        // Confidence is reported only when a role won; otherwise it is 0 rather than the floor
        // value.
        return (best, best == LexFeature.None ? 0d : bestScore);
    }

    /// <summary>Vocab ids carrying one of the established role bits, grouped per bit — the markers are the induction's grounding points (the chemist's anchored neighborhoods).</summary>
    private static Dictionary<LexFeature, List<string>> CollectRoleAnchors(EntityTyper.Context ctx, Dictionary<string, HashSet<string>> profiles)
    {
        var byRole = new Dictionary<LexFeature, List<string>>();
        for (var i = 0; i < ctx.Vocab.Count; i++)
        {
            var head = HeadOf(ctx.Vocab.Surface((uint)i));
            if (head.Length == 0 || !profiles.ContainsKey(head)) continue;
            var features = VocabFeatureMath.FeaturesOf(ctx.Vocab, head);
            foreach (var bit in RoleBits)
            {
                if ((features & bit) == 0) continue;
                // Lists are created lazily, so roles with no anchors never appear and are skipped
                // by InduceRoleWith.
                if (!byRole.TryGetValue(bit, out var list)) byRole[bit] = list = [];
                if (!list.Contains(head)) list.Add(head);
            }
        }
        return byRole;
    }

    /// <summary>Per-object-head set of event verbs (A3c shape: verbs are features of their heads) — the OBJECT slot only. Keyed by the object's tail word — noun forms are words; the 'article + noun' shape-compression convention stays in the display layer.</summary>
    private static Dictionary<string, HashSet<string>> BuildObjectVerbProfiles(GrammarTriples.Store store)
    {
        var profiles = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var r in store.Records)
        {
            // Only "did" records with a verb and an object build profiles; other relations are
            // excluded.
            if (r.Relation != TripleRelation.Did || string.IsNullOrEmpty(r.Verb) || r.Obj is null) continue;
            var head = HeadOf(r.Obj.Surface);
            if (head.Length == 0) continue;
            if (!profiles.TryGetValue(head, out var set)) profiles[head] = set = new HashSet<string>(StringComparer.Ordinal);
            // Verbs are lowercased so differently cased uses of one verb fall into the same
            // profile entry.
            set.Add(r.Verb.ToLowerInvariant());
        }
        return profiles;
    }

    private static double Jaccard(HashSet<string> a, HashSet<string>? b)
    {
        // Jaccard signal — there is no id→atom inverse and the slot match is on verb heads (the same words the curated lists compare): the intersection/union test names no node.
        if (b is null || b.Count == 0) return 0d;
        var hits = 0;
        foreach (var item in a) { if (b.Contains(item)) hits++; }   // noqa:nosemantic — verb-head intersection, no id→atom inverse and the slot match is on the profile words themselves
        // Example: {a,b,c} and {b,c,d} share 2 of a 4-item union, giving 0.5.
        var union = a.Count + b.Count - hits;
        return union > 0 ? (double)hits / union : 0d;
    }

    /// <summary>
    /// Lowercased last token of the trimmed surface; an empty or all-space surface gives an empty
    /// head, which every caller treats as no candidate.
    /// </summary>
    private static string HeadOf(string surface)
    {
        // noqa:nosemantic — surface words keyed by their tail words (the object profiles are keyed the same way via r.Obj.Surface).
        var key = surface.Trim().ToLowerInvariant();
        var space = key.LastIndexOf(' ');
        return space >= 0 ? key[(space + 1)..] : key;
    }

    /// <summary>Role bits whose clusters the induction can establish and whose stamping it performs — the extensibility rung
    /// (ADR 12.b §12.b.9 plans this single scalar generalizing to a bounded per-slot vector): appending a bit adds the role,
    /// its profile function, and its anchor scan; nothing else rekeys.</summary>
    private static readonly LexFeature[] RoleBits = new[] { LexFeature.SubtractiveMarker, LexFeature.AggregatorQuantifier };
}
