using Brabevex.Engine.Substrate;
using Brabevex.Engine.Language;
using Brabevex.Engine.Tracing;
using Brabevex.Engine.Vocab;
using GrammarTriples = Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Reason;

/// <summary>
/// **Inductive (statistical) reasoning — generalization from observed instances, with a
/// confidence.** It does not query stored facts directly (<see cref="FactReasoner"/>) nor
/// combine them. Instead it reads the GRAMMAR substrate for the members of a *category* and
/// **discovers properties that the category's members share**. For example, if sparrow,
/// robin and eagle are told to be birds and all of them fly, then birds typically fly.
/// <para>
/// It is a <b>pure function over immutable structures</b>. <see cref="Generalize"/> takes a
/// <see cref="Context"/> and returns a list of <see cref="Generalization"/>s. Each one carries
/// a <c>Support</c> count, a <c>Total</c>, and a <c>Confidence</c> = support/total. It performs
/// NO engine I/O. The caller turns each record into an <see cref="InferenceRecord"/> via
/// <see cref="ToInference"/>.
/// </para>
/// <para>
/// **No hardcoded knowledge**: the fact that birds fly is NOT wired. It is read off what has
/// been told. The reasoner finds the category's MEMBERS through the <c>is_a</c> grammar
/// relation. Each member's PROPERTY assertions (<c>has</c> / <c>attr</c> /
/// <c>does_intrans</c> / <c>does_trans</c>) are then counted to measure how common each
/// property is.
/// </para>
/// <para>
/// Category resolution: the category noun is tried as given, singularized, and with a
/// trailing "es" / "s" removed. The form with the most members is kept.
/// </para>
/// </summary>
public static class InductiveReasoner
{
    /// <summary>
    /// Default support threshold: at least 3 observed members must share the property
    /// before we trust the generalization (a single instance is no induction at all).
    /// </summary>
    public const int DefaultMinInstances = 3;

    /// <summary>Default confidence floor: the property must hold for at least this share of the observed members.</summary>
    public const double DefaultMinConfidence = 0.6;

    // --------------------------------------------------------------------
    // Public API
    // --------------------------------------------------------------------

    /// <summary>
    /// GENERALIZE over the told instances of <paramref name="category"/> (e.g. "bird").
    /// Returns every property (relation kind + verb/attribute/object head) that is shared by
    /// at least <paramref name="minInstances"/> (default 3) observed members. It must also
    /// hold for at least <paramref name="minConfidence"/> (default 0.6) of them. Results are
    /// ordered by descending confidence. The caller emits each one via
    /// <see cref="ToInference"/>.
    /// <para>
    /// Properties are read straight off the facts. <c>has</c> / <c>attr</c> key on the
    /// object's head word. <c>does_intrans</c> / <c>does_trans</c> key on the verb
    /// (lemmatized) plus the object's head word. So "sparrow does fly" and "robin does fly"
    /// pool into one property.
    /// </para>
    /// </summary>
    public static IReadOnlyList<Generalization> Generalize(Context ctx, string category,
        int minInstances = DefaultMinInstances, double minConfidence = DefaultMinConfidence)
    {
        ArgumentNullException.ThrowIfNull(ctx); ArgumentNullException.ThrowIfNull(category);

        // Candidates are tried in order and a later form wins only with strictly more members, so
        // a tie keeps the earlier form, which is the input as given.
        var (resolved, members) = ResolveMembers(ctx, category);
        // With fewer members than the threshold no property could reach the required support, so
        // the scan is skipped; minInstances of zero or less never skips.
        if (members.Count < minInstances) return Array.Empty<Generalization>();

        // (Relation, Verb, Property) key → the set of members that exhibit it. A property is
        // "exhibited" by a member if the member has a fact with that relation/verb/head.
        var support = new Dictionary<(TripleRelation Rel, string Verb, string Prop), HashSet<string>>();
        foreach (var member in members)
        {
            // Per-member set: a member with two facts giving the same key, such as "sparrow does
            // fly" told twice, still counts once, so Support never exceeds Total.
            var exhibited = new HashSet<(TripleRelation, string, string)>();
            foreach (var rec in ctx.Grammar.Query(member))
            {
                if (!IsProperty(rec.Relation)) continue;
                string verb = VerbLemma(ctx, rec);
                // A fact without an object keys on an empty property, which only DidIntrans keeps;
                // every other relation needs a non-empty head.
                string prop = rec.Obj is { } obj ? ctx.Language.HeadWordOf(obj.Surface).Trim().ToLowerInvariant() : string.Empty;
                // a verb-only property (no object) keys on the verb alone; a value property on verb+object head
                if (rec.Relation != TripleRelation.DidIntrans && prop.Length == 0) continue;
                var key = (rec.Relation, verb, prop);
                if (!exhibited.Add(key)) continue; // count a property once per member
                if (!support.TryGetValue(key, out var set))
                    support[key] = set = new HashSet<string>(StringComparer.Ordinal);
                set.Add(member);
            }
        }

        // Total is every resolved member, including those with no property facts at all, so such
        // members lower every confidence. With four birds and three that fly, confidence is 3/4 =
        // 0.75.
        int total = members.Count;
        var results = new List<Generalization>();
        foreach (var ((rel, verb, prop), shared) in support)
        {
            int count = shared.Count;
            double confidence = (double)count / total;
            // Both floors must hold. With the defaults, 3 of 4 passes (0.75), 3 of 6 fails (0.5)
            // and 2 of 2 fails on support despite a confidence of 1.0.
            if (count < minInstances || confidence < minConfidence) continue;
            results.Add(new Generalization(resolved, rel, verb, prop, count, total, confidence));
        }
        // present ALL clearing the threshold, MOST INFORMATIVE FIRST — descending confidence, then support.
        results.Sort((a, b) =>
        {
            int byConf = b.Confidence.CompareTo(a.Confidence);
            return byConf != 0 ? byConf : b.Support.CompareTo(a.Support);
        });
        return results;
    }

    /// <summary>
    /// CONVERT a generalization into an INDUCTIVE <see cref="InferenceRecord"/>. It holds the
    /// <paramref name="members"/> it generalized over and the defeasible justification (holds
    /// for N of T members). It also holds the conclusion (e.g. "birds typically fly
    /// (confidence 75%, 3/4 observed)"). The caller emits it.
    /// </summary>
    public static InferenceRecord ToInference(Context ctx, Generalization g, IReadOnlyList<string> members)
    {
        ArgumentNullException.ThrowIfNull(ctx); ArgumentNullException.ThrowIfNull(members);
        // The members list is passed through as given. It is not checked against g, so the caller
        // must supply the members this generalization was computed over.
        return new InferenceRecord(
            ReasoningMode.Inductive,
            Premises: members,
            PremiseCitations: new[] { $"{g.Support}/{g.Total} observed members share this property" },
            Conclusion: g.Describe(ctx.Language),
            RuleLabel: "generalization from instances — confidence is the share of observed members exhibiting the property (defeasible)");
    }

    /// <summary>
    /// COUNTEREXAMPLES to a generalization: the observed members of <paramref name="category"/>
    /// that do NOT exhibit <paramref name="property"/>. An answer can then name the exceptions
    /// instead of overgeneralizing. Each non-exhibiting member is paired with an attribute head
    /// it has instead. Members with no such attribute are left out. The property is matched by
    /// HEAD word.
    /// </summary>
    public static IReadOnlyList<Counterexample> Counterexamples(Context ctx, string category, string property)
    {
        ArgumentNullException.ThrowIfNull(ctx); ArgumentNullException.ThrowIfNull(category); ArgumentNullException.ThrowIfNull(property);
        // The property goes through the same head-word reduction as the fact objects, so "a red
        // breast" and "breast" compare alike; a property that reduces to nothing yields no
        // counterexamples.
        string want = ctx.Language.HeadWordOf(property).Trim().ToLowerInvariant();
        if (want.Length == 0) return Array.Empty<Counterexample>();

        var (_, members) = ResolveMembers(ctx, category);
        if (members.Count == 0) return Array.Empty<Counterexample>();

        var counter = new List<Counterexample>();
        foreach (var member in members)
        {
            bool exhibits = false;
            string? observedInstead = null;
            // Examine the facts found by the member's key and by its surface. is_a / attr facts
            // are compared by object head. An attr head that differs from the wanted property is
            // the counterexample's "what it has instead" surface.
            foreach (var rec in ctx.Grammar.Query(member).Concat(ctx.Grammar.QueryBySurface(member)))
            {
                switch (rec.Relation)
                {
                    // Only is_a and attr facts are compared here, so a property told through has
                    // or a verb never counts as exhibited; such a member can be listed as an
                    // exception.
                    case TripleRelation.IsA or TripleRelation.Attr:
                        string head = rec.Obj is { } obj ? ctx.Language.HeadWordOf(obj.Surface).Trim().ToLowerInvariant() : string.Empty;
                        if (head.Length == 0) break;
                        if (string.Equals(head, want, StringComparison.Ordinal)) exhibits = true;
                        else if (rec.Relation == TripleRelation.Attr && observedInstead is null) observedInstead = head;
                        break;
                }
            }
            // A member that lacks the property but has no differing attr head is dropped, so this
            // list can be shorter than the set of members that truly lack it.
            if (!exhibits && observedInstead is not null) counter.Add(new Counterexample(member, observedInstead));
        }
        return counter;
    }

    /// <summary>
    /// The members of a generalization's category that DO exhibit its property. A caller can
    /// then present, for example, "birds that fly: sparrow, robin, eagle". Deterministic
    /// (member insertion order).
    /// </summary>
    public static IReadOnlyList<string> MembersExhibiting(Context ctx, Generalization g)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        var members = new List<string>();
        // members are those with an is_a toward the (resolved) category
        foreach (var rec in ctx.Grammar.QueryReverse(g.Category))
        {
            if (rec.Relation != TripleRelation.IsA) continue;
            string member = rec.Subj.Key();
            if (member.Length == 0 || string.Equals(member, g.Category, StringComparison.Ordinal)) continue;
            // exhibits the property iff the member has the matching fact
            foreach (var mr in ctx.Grammar.Query(member))
            {
                // Matching requires the same relation, the same verb lemma and the same object
                // head. This is the key Generalize built, so the result agrees with g.Support.
                if (mr.Relation != g.Relation) continue;
                if (!string.Equals(VerbLemma(ctx, mr), g.Verb, StringComparison.Ordinal)) continue;
                string prop = mr.Obj is { } obj ? ctx.Language.HeadWordOf(obj.Surface).Trim().ToLowerInvariant() : string.Empty;
                if (!string.Equals(prop, g.Property, StringComparison.Ordinal)) continue;
                // An is_a fact told twice reaches the same member twice, so the Contains check
                // keeps each name once, in first-seen order.
                if (!members.Contains(member)) members.Add(member);
                break;
            }
        }
        return members;
    }

    // --------------------------------------------------------------------
    // internals — all read-only over the grammar substrate
    // --------------------------------------------------------------------

    /// <summary>
    /// Resolve the category noun and gather its observed members. The noun may be given
    /// singular ("bird") or plural ("birds"), so several forms are tried. The form with the
    /// most reverse is_a edges is kept. Returns the resolved category key plus its member keys.
    /// </summary>
    private static (string Category, HashSet<string> Members) ResolveMembers(Context ctx, string category)
    {
        string norm = category.Trim().ToLowerInvariant();
        var candidates = new List<string>();
        void Add(string? c) { if (!string.IsNullOrEmpty(c) && !candidates.Contains(c)) candidates.Add(c); }

        Add(norm);
        // The singularizer may return the input itself or an empty string; Add drops both empties
        // and duplicates, so each form is queried only once.
        Add(ctx.Language.SingularizeNoun(norm).Trim());
        // The "es" and "s" strips are crude fallbacks for nouns the singularizer misses. A wrong
        // stem such as "bu" from "bus" adds a candidate but only wins if it has more members.
        if (norm.EndsWith("es", StringComparison.Ordinal) && norm.Length > 2) Add(norm[..^2]);
        if (norm.EndsWith("s", StringComparison.Ordinal) && norm.Length > 1) Add(norm[..^1]);

        string resolved = norm;
        var members = new HashSet<string>(StringComparer.Ordinal);
        foreach (var cand in candidates)
        {
            var found = new HashSet<string>(StringComparer.Ordinal);
            foreach (var rec in ctx.Grammar.QueryReverse(cand))
            {
                if (rec.Relation != TripleRelation.IsA) continue;
                string member = rec.Subj.Key();
                // A self-loop such as "bird is_a bird" and a blank subject are not members, since
                // counting them would inflate Total.
                if (member.Length == 0 || string.Equals(member, cand, StringComparison.Ordinal)) continue;
                found.Add(member);
            }
            // On a tie the earlier candidate wins; if no form has any member, the normalized input
            // is returned with an empty set.
            if (found.Count > members.Count) { resolved = cand; members = found; }
        }
        return (resolved, members);
    }

    /// <summary>A property relation: a fact that describes the member (has / attr / verb).</summary>
    private static bool IsProperty(TripleRelation r) =>
        r == TripleRelation.Has || r == TripleRelation.Attr
        || r == TripleRelation.DidIntrans || r == TripleRelation.Did;

    /// <summary>The lemma of a verb-bearing fact, lowercased; empty when the fact has no verb.</summary>
    private static string VerbLemma(Context ctx, GrammarTriples.Record rec)
    {
        if (rec.Verb.Length == 0) return string.Empty;
        // The callback lets the lemmatizer accept only a base form the vocabulary knows; when it
        // returns null, the verb as told is used.
        var lemma = ctx.Language.LemmatizeVerb(rec.Verb.ToLowerInvariant(), w => ctx.Vocab.TryGetId(w, out _));
        return (lemma ?? rec.Verb).ToLowerInvariant();
    }

    /// <summary>
    /// An observed EXCEPTION to a generalization: a member of the category that does not
    /// exhibit the property, paired with an attribute head it has instead.
    /// </summary>
    public readonly record struct Counterexample(string Member, string Observed);

    /// <summary>
    /// The context an inductive generalizer needs. The GRAMMAR substrate supplies the facts
    /// and is_a edges. The Vocab supplies the membership test used in verb lemmatization. The
    /// ILanguage supplies morphology (singularize / pluralize / head-word).
    /// </summary>
    public sealed record Context(GrammarTriples.Store Grammar, Vocab.Vocab Vocab, ILanguage Language);

    /// <summary>
    /// An inductive GENERALIZATION: a <c>Property</c> (relation kind + verb + head) shared by
    /// <c>Support</c> of the <c>Total</c> observed members of <c>Category</c>. This gives
    /// <c>Confidence</c> = Support/Total. Built by <see cref="Generalize"/>; converted by
    /// <see cref="ToInference"/>.
    /// </summary>
    public readonly record struct Generalization(
        string Category,
        TripleRelation Relation,
        string Verb,
        string Property,
        int Support,
        int Total,
        double Confidence)
    {
        /// <summary>
        /// The CONCLUSION as plain prose. For example, "birds typically fly (confidence 75%,
        /// 3/4 observed)" for a <c>does_intrans</c> property. A <c>has</c> property gives
        /// "birds typically have wings (...)". The category is pluralized for the sentence.
        /// The property is the shared verb/attr/object head.
        /// </summary>
        public string Describe(ILanguage language)
        {
            string plural = language.PluralizeNoun(Category);
            string clause = Relation switch
            {
                TripleRelation.Attr       => "are typically " + Property,
                TripleRelation.Has        => "typically have " + Property,
                TripleRelation.DidIntrans => "typically " + Verb,
                _                         => Property.Length > 0 ? "typically " + Verb + " " + Property : "typically " + Verb,
            };
            // P0 formats the share as a whole percentage in the current culture, so 0.75 shows as
            // "75%" and 2/3 rounds to "67%".
            return $"{plural} {clause} " +
                   $"(confidence {Confidence:P0}, {Support}/{Total} observed)";
        }
    }
}
