/*
 * Answers structured query plans against a store of grammar triples (subject, verb or relation,
 * object, plus modifiers and provenance) and returns typed results. Evaluate dispatches on the
 * plan's runtime type to one evaluator per plan kind; arithmetic and conjoin plans call back into
 * Evaluate for their sub-plans. Most evaluators look a subject up under several spellings
 * (SurfaceVariants, SoftSubjectKeys), collect rows through SubjectRecords or the object indexes,
 * and keep only rows that pass RecordAdmissible, usually picking the one with the highest Level.
 * Set-valued plans go through EvaluateSet, whose members then feed counting, extremes,
 * nearest-value and arithmetic. Verb matching for projections and counts goes through
 * AcceptableVerbs, which falls back from lemma matches to profile-based synonyms and then to the
 * language's synonym bank. The class holds no state beyond constants; everything comes from the
 * Context passed to each call.
 */
using System.Buffers;
using System.Linq;
using Brabevex.Engine.Compare;
using Brabevex.Engine.Compose;
using Brabevex.Engine.Compose.Paragraph;
using Brabevex.Engine.Grammar.Generation;
using Brabevex.Engine.Grammar.Induction;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;
using GrammarTriples = Brabevex.Engine.Substrate.GrammarTriples;

namespace Brabevex.Engine.Reason.Understanding;

/// <summary>
/// Stateless evaluator: every method is static and reads only the Context and plan it is given, so
/// calls for different contexts share nothing.
/// </summary>
public static class PlanEvaluator
{
    /// <summary>
    /// Splitting on both space and '|' lets one tokenizer read object surfaces and ModifiersJoined
    /// alike, since modifiers are stored '|'-joined (FactText turns each '|' back into a space).
    /// </summary>
    private static readonly char[] PoolSeparators = [' ', '|'];

    /// <summary>
    /// Synonym thresholds for SynonymsByProfile: a candidate verb is kept when its affinity reaches
    /// max(0.15, 0.5 × best affinity), and none is kept when the best is under 0.15. Example: best
    /// 0.4 gives floor 0.2; best 0.2 gives floor 0.15.
    /// </summary>
    private const double VerbSynonymRelFloor = 0.5;
    private const double VerbSynonymAbsFloor = 0.15;
    /// <summary>
    /// Bundles the triple store, vocabulary and language with optional stores. Each optional member
    /// enables one path: Strengths lets low-reliability facts pass admission, Windowed enables
    /// distributional counting and category tests, Clock enables environment plans,
    /// ConstituentGrammar enables composed descriptions, and Articles enables sense filtering in
    /// reverse projections.
    /// </summary>
    public sealed record Context(
        Substrate.GrammarTriples.Store GrammarTriples,
        Vocab.Vocab Vocab,
        ILanguage Language,
        FactStrengthStore? Strengths = null,
        IVerbProfileEvidence? BroadVerbs = null,
        CompoundStore? Compounds = null,
        IWindowedCooccurrence? Windowed = null,
        ArticleStore? Articles = null,
        Func<DateTimeOffset>? Clock = null,
        InducedConstituentGrammar? ConstituentGrammar = null,
        INgramOracle? Oracle = null);

    /// <summary>
    /// Base of every answer; Evaluate returns null instead of a Result when the plan kind is
    /// unknown or nothing was found.
    /// </summary>
    public abstract record Result;

    public sealed record SetResult(IReadOnlyList<Member> Members) : Result;

    /// <summary>
    /// Stated marks a count read from a fact that states a number; PartialEnumeration marks a count
    /// equal to the number of members found, which can fall short of the real total.
    /// </summary>
    public enum Completeness : byte
    {
        Stated,
        PartialEnumeration,
    }

    /// <summary>
    /// With Stated provenance, StatedFact holds the rendered fact and Members is empty; with
    /// PartialEnumeration, StatedFact is null and Members lists what was counted.
    /// </summary>
    public sealed record CountResult(
        double Value,
        string Type,
        Completeness Provenance,
        string? StatedFact,
        IReadOnlyList<Member> Members) : Result;

    public sealed record ExtremeResult(
        Member Winner,
        string StatedFact) : Result;

    public sealed record HoldsResult(
        string Subject,
        string Property,
        GeneralizationLevel Level,
        string StatedFact,
        bool KindMembership = false,
        IReadOnlyList<string>? KindPremises = null,
        bool PartMembership = false,
        bool PartIsSubject = false,
        bool ActionMembership = false) : Result;

    /// <summary>
    /// Considered is how many set members had a stated numeric value for the property, so a caller
    /// can tell a choice among many from a lone candidate.
    /// </summary>
    public sealed record NearestResult(
        Member Winner,
        double Value,
        string Property,
        double Reference,
        int Considered) : Result;

    public sealed record ConjoinPart(QueryPlan Plan, Result Part);

    public sealed record ConjoinResult(
        IReadOnlyList<ConjoinPart> Parts) : Result;

    /// <summary>
    /// Left and right operands are kept beside the value so the working can be shown; the
    /// environment year is reported as year + 0 with Add.
    /// </summary>
    public sealed record ScalarResult(
        double Value,
        double LeftOperand,
        double RightOperand,
        ArithmeticOp Op) : Result;

    /// <summary>
    /// OnlyA and OnlyB hold at most two distinguishing facts each; SharedKind is the first IsA
    /// object both subjects share, or null.
    /// </summary>
    public sealed record DifferenceResult(
        string DisplayA,
        string DisplayB,
        IReadOnlyList<GrammarTriples.Record> OnlyA,
        IReadOnlyList<GrammarTriples.Record> OnlyB,
        string? SharedKind) : Result;

    public sealed record CompareResult(string DisplayA, string DisplayB, string Comparative, bool Affirmed,
        string Basis) : Result;

    public sealed record DescribeResult(string Prose, string Subject) : Result;

    /// <summary>
    /// Key is the store key used for further lookups such as SubjectRecords; Surface is the text
    /// shown to the user.
    /// </summary>
    public sealed record Member(string Key, string Surface);

    /// <summary>
    /// Throws on a null context or plan; a plan kind with no case here yields null rather than an
    /// error.
    /// </summary>
    public static PlanEvaluator.Result? Evaluate(PlanEvaluator.Context ctx, QueryPlan plan)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(plan);

        return plan switch
        {
            NamePlan np => EvaluateName(ctx, np),
            CountPlan cp => EvaluateCount(ctx, cp),
            ExtremePlan ep => EvaluateExtreme(ctx, ep),
            NearestPlan np => EvaluateNearest(ctx, np),
            HoldsPlan hp => EvaluateHolds(ctx, hp),
            DescribePlan dp => EvaluateDescribe(ctx, dp),
            ProjectPlan pp => EvaluateProject(ctx, pp),
            ArithmeticPlan ap => EvaluateArithmetic(ctx, ap),
            EnvironmentPlan ep => EvaluateEnvironment(ctx, ep),
            DifferencePlan dfp => EvaluateDifference(ctx, dfp),
            ComparePlan cmp => EvaluateCompare(ctx, cmp),
            ConjoinPlan conj => EvaluateConjoin(ctx, conj),
            _ => null
        };
    }

    /// <summary>
    /// Only the TodayYear input is handled; with no Clock, or any other input, the result is null.
    /// The year is placed both in Value and LeftOperand with a zero right operand, so ScalarOf
    /// reads it like any arithmetic result.
    /// </summary>
    private static ScalarResult? EvaluateEnvironment(PlanEvaluator.Context ctx, EnvironmentPlan plan)
    {
        if (ctx.Clock is null)
            return null;

        return plan.Input switch
        {
            EnvironmentInput.TodayYear => new ScalarResult(
                ctx.Clock().Year,
                ctx.Clock().Year,
                0,
                ArithmeticOp.Add),
            _ => null,
        };
    }

    /// <summary>
    /// Prefers prose composed from the constituent grammar, enriched with a missing kind or action;
    /// when that is unavailable or blank, builds one sentence from up to two kind facts plus an
    /// attribute and one action. Returns null when neither kinds nor an action exist.
    /// </summary>
    private static DescribeResult? EvaluateDescribe(PlanEvaluator.Context ctx, DescribePlan plan)
    {
        // A space in the display or subject passes animateHint true; single-word inputs pass null,
        // leaving the composer to decide.
        var composed = ctx.ConstituentGrammar is null
            ? null
            : SubstrateSubjectComposer.Compose(
                ctx.GrammarTriples,
                ctx.ConstituentGrammar,
                plan.Display.Length > 0 ? plan.Display : plan.Subject,
                ctx.Language,
                w => ctx.Vocab.TryGetId(w, out _),
                relativePronoun: "which",
                vocab: ctx.Vocab,
                compounds: ctx.Compounds,
                animateHint: plan.Display.Contains(' ', StringComparison.Ordinal)
                                   || plan.Subject.Contains(' ', StringComparison.Ordinal) ? true : null,
                articles: ctx.Articles,
                oracle: ctx.Oracle);
        if (!string.IsNullOrWhiteSpace(composed))
        {
            var enriched = EnrichDescribeProse(ctx, plan, composed.Trim());
            return new DescribeResult(enriched, plan.Subject);
        }
        // Fallback gathering: IsA facts with a compact object (1 to 3 words, at most 40
        // characters, no comma) are kept once per object surface, case-insensitively; for compact
        // Attr objects only the single highest-Level record is tracked.
        var kindAttrs = new List<GrammarTriples.Record>();
        GrammarTriples.Record? bestAttr = null;
        foreach (var subjKey in SurfaceVariants(ctx, plan.Subject))
        {
            foreach (var rec in SubjectRecords(ctx, subjKey))
            {
                if (rec.Obj is null)
                    continue;
                if (!RecordAdmissible(ctx, rec))
                    continue;
                if (rec.Relation == TripleRelation.IsA && IsCompactKindSurface(rec.Obj.Surface))
                {
                    if (!kindAttrs.Any(a =>
                            a.Obj!.Surface.Equals(rec.Obj.Surface, StringComparison.OrdinalIgnoreCase)))
                    {
                        kindAttrs.Add(rec);
                    }
                    continue;
                }
                if (rec.Relation == TripleRelation.Attr && IsCompactKindSurface(rec.Obj.Surface))
                {
                    if (bestAttr is null || rec.Level > bestAttr.Level)
                        bestAttr = rec;
                    continue;
                }
            }
        }
        // Sorting by Level descending, then keeping the first two, limits the sentence to the two
        // highest-Level kinds.
        kindAttrs.Sort((a, b) => b.Level.CompareTo(a.Level));
        var uniqueKinds = new List<GrammarTriples.Record>();
        foreach (var a in kindAttrs)
        {
            uniqueKinds.Add(a);
            if (uniqueKinds.Count >= 2)
                break;
        }
        // The attribute only fills a free slot: fewer than two kinds and a surface not already
        // used as a kind.
        if (bestAttr is not null
            && uniqueKinds.Count < 2
            && !uniqueKinds.Any(k =>
                k.Obj!.Surface.Equals(bestAttr.Obj!.Surface, StringComparison.OrdinalIgnoreCase)))
        {
            uniqueKinds.Add(bestAttr);
        }
        // The action loop stops at the first soft key that yields any Did fact, so the direct
        // spelling variants, which SoftSubjectKeys lists first, win over the broader multi-word
        // matches appended after them.
        GrammarTriples.Record? bestAction = null;
        foreach (var subjKey in SoftSubjectKeys(ctx, plan.Subject))
        {
            foreach (var rec in SubjectRecords(ctx, subjKey))
            {
                if (rec.Relation != TripleRelation.Did || rec.Obj is null)
                    continue;
                if (!RecordAdmissible(ctx, rec))
                    continue;
                if (bestAction is null || rec.Level > bestAction.Level)
                    bestAction = rec;
            }
            if (bestAction is not null)
                break;
        }
        if (uniqueKinds.Count == 0 && bestAction is null)
            return null;
        // The role shown is the longest of the query form and the matched record's subject, so a
        // fuller stored name replaces a shorter query; for example query "engine" with record
        // subject "steam engine" shows "steam engine".
        var role = plan.Display.Length > 0 ? plan.Display : plan.Subject;
        if (uniqueKinds.Count > 0 && uniqueKinds[0].Subj.Surface.Length > role.Length)
            role = uniqueKinds[0].Subj.Surface;
        else if (bestAction is not null && bestAction.Subj.Surface.Length > role.Length)
            role = bestAction.Subj.Surface;
        // With only an action, the fact itself is the description; trimming then adding a period
        // guarantees exactly one final period.
        if (uniqueKinds.Count == 0 && bestAction is not null)
        {
            return new DescribeResult(RenderFact(ctx.Language, bestAction).TrimEnd('.') + ".", plan.Subject);
        }
        // A plural subject ("cats") takes the plural copula, and its kinds stay bare plurals.
        var head = ctx.Language.HeadWordOf(role).ToLowerInvariant();
        var plural = ctx.Language.TakesPluralAgreement(role) || ctx.Language.IsLikelyPluralNoun(head, w => ctx.Vocab.TryGetId(w, out _));
        var attrParts = new List<string>();
        foreach (var rec in uniqueKinds)
        {
            var s = rec.Obj!.Surface;
            if (rec.Relation == TripleRelation.IsA)
            {
                // Singular kinds get an indefinite article ("an insect"), plural subjects keep
                // bare kinds ("are insects").
                var article = plural ? string.Empty : ctx.Language.IndefiniteArticleFor(s);
                attrParts.Add(string.IsNullOrEmpty(article) ? s : article + " " + s);
            }
            else
            {
                attrParts.Add(s);
            }
        }
        // One part stands alone; two give "a mammal and nocturnal"; three give "x, y and z" with
        // the last joined by "and".
        var attrClause = attrParts.Count == 1
            ? attrParts[0]
            : string.Join(", ", attrParts.Take(attrParts.Count - 1)) + " and " + attrParts[^1];
        var prose = $"{role} {(plural ? "are" : "is")} {attrClause}";
        // The action is appended as ", who <verb> <object>", using "did" when the record has no
        // verb; for example "bats are mammals and nocturnal, who eat insects."
        if (bestAction is not null)
        {
            var verb = bestAction.Obj!.Surface;
            var V = bestAction.Verb.Length > 0 ? bestAction.Verb : "did";
            prose += $", who {V} {verb}";
        }
        prose += ".";
        return new DescribeResult(prose, plan.Subject);
    }

    /// <summary>
    /// The first dimension for which both subjects have a stated number decides. With More, the
    /// claim is affirmed when a &gt; b; otherwise it is affirmed when a &lt; b, so equal values are
    /// never affirmed. Example: a = 3, b = 5, More false gives affirmed.
    /// </summary>
    private static CompareResult? EvaluateCompare(PlanEvaluator.Context ctx, ComparePlan plan)
    {
        foreach (var d in plan.Dimensions)
        {
            // Dimensions made only of function words cannot be matched against facts and are
            // skipped.
            var dimWords = ContentWords(ctx.Language, d);
            if (dimWords.Count == 0)
                continue;
            var memberA = new Member(plan.SubjectA, plan.DisplayA);
            var memberB = new Member(plan.SubjectB, plan.DisplayB);
            var va = StatedPropertyValue(ctx, memberA, dimWords);
            if (va is { } a)
            {
                var vb = StatedPropertyValue(ctx, memberB, dimWords);
                if (vb is { } b)
                {
                    var aOver = a > b;
                    var equal = a == b;
                    var affirmed = plan.More ? aOver : !equal && !aOver;
                    var basis = string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "stated {0}: {1} vs {2}", d, a, b);
                    return new CompareResult(plan.DisplayA, plan.DisplayB, plan.Comparative, affirmed, basis);
                }
            }
        }
        // Fallback for size only: A is affirmed bigger when B is stated as a part of A. This path
        // can only affirm; with no such fact the result is null.
        if (plan.More
            && plan.Dimensions.Any(d => string.Equals(d, "size", StringComparison.OrdinalIgnoreCase))
            && IsStatedPartOf(ctx, plan.SubjectA, plan.SubjectB))
        {
            return new CompareResult(plan.DisplayA, plan.DisplayB, plan.Comparative, Affirmed: true,
                plan.DisplayB + " is part of " + plan.DisplayA);
        }
        return null;
    }

    private static bool IsStatedPartOf(PlanEvaluator.Context ctx, string whole, string part)
        => BestPartOfRecord(ctx, whole, part) is not null;

    /// <summary>
    /// Finds the highest-Level Has or With fact whose subject is a spelling of the whole and whose
    /// object contains a word that singularizes to the part's head (last content word). Example:
    /// part "wheels" has head "wheel"; "car has four wheels" matches.
    /// </summary>
    private static GrammarTriples.Record? BestPartOfRecord(
        PlanEvaluator.Context ctx, string whole, string part)
    {
        var partWords = ContentWords(ctx.Language, part);
        if (partWords.Count == 0)
            return null;
        var partHead = ctx.Language.SingularizeNoun(partWords[^1],
            w => ctx.Vocab.TryGetId(w, out _));
        GrammarTriples.Record? best = null;
        foreach (var wholeKey in SurfaceVariants(ctx, whole))
        {
            foreach (var rec in SubjectRecords(ctx, wholeKey))
            {
                if ((rec.Relation != TripleRelation.Has && rec.Relation != TripleRelation.With)
                    || rec.Obj is null || !RecordAdmissible(ctx, rec))
                {
                    continue;
                }
                var objWords = ContentWords(ctx.Language, rec.Obj.Surface);
                if (!objWords.Any(w => string.Equals(
                        ctx.Language.SingularizeNoun(w, v => ctx.Vocab.TryGetId(v, out _)),
                        partHead, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                if (best is null || rec.Level > best.Level)
                    best = rec;
            }
        }
        return best;
    }

    /// <summary>
    /// Each side's descriptive facts are compared with the other's, giving up to two facts per
    /// side, plus a kind both share for framing.
    /// </summary>
    private static DifferenceResult? EvaluateDifference(PlanEvaluator.Context ctx, DifferencePlan plan)
    {
        var factsA = DescriptiveFacts(ctx, plan.SubjectA);
        var factsB = DescriptiveFacts(ctx, plan.SubjectB);
        var onlyA = Distinguishing(ctx, factsA, factsB);
        var onlyB = Distinguishing(ctx, factsB, factsA);
        var sharedKind = factsA
            .Where(f => f.Fact.Relation == TripleRelation.IsA && f.Fact.Obj is not null)
            .Select(f => f.Fact.Obj!.Surface)
            .FirstOrDefault(sa => factsB.Any(f =>
                f.Fact.Relation == TripleRelation.IsA
                && string.Equals(f.Fact.Obj?.Surface, sa, StringComparison.OrdinalIgnoreCase)));
        return new DifferenceResult(plan.DisplayA, plan.DisplayB, onlyA, onlyB, sharedKind);
    }

    /// <summary>
    /// Collects IsA, Attr, Has, Did, AtLoc and With facts about the subject. One record is kept per
    /// relation-and-object tag, the first seen, and Sources counts the distinct (article, sentence)
    /// pairs that stated that tag, so repeats in one sentence count once.
    /// </summary>
    private static List<(GrammarTriples.Record Fact, int Sources)> DescriptiveFacts(
        PlanEvaluator.Context ctx, string subject)
    {
        var raw = new List<GrammarTriples.Record>();
        var sightings = new Dictionary<string, HashSet<(uint, uint)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in SoftSubjectKeys(ctx, subject))
            foreach (var rec in SubjectRecords(ctx, key))
            {
                if (rec.Obj is null || rec.Relation is not (TripleRelation.IsA or TripleRelation.Attr
                        or TripleRelation.Has or TripleRelation.Did or TripleRelation.AtLoc or TripleRelation.With))
                    continue;
                if (!RecordAdmissible(ctx, rec))
                    continue;
                // A fact is dropped only when its object has an unclassified word and also no
                // content words; either condition alone keeps it.
                if (!ObjectWordsAreClassified(ctx, rec.Obj.Surface)
                    && ContentWords(ctx.Language, rec.Obj.Surface).Count == 0)
                    continue;
                var tag = $"{rec.Relation}|{rec.Obj.Surface}";
                if (sightings.TryGetValue(tag, out var docs))
                    docs.Add((rec.ArticleId, rec.SentenceIdx));
                else
                {
                    sightings[tag] = [(rec.ArticleId, rec.SentenceIdx)];
                    raw.Add(rec);
                }
            }
        return raw.Select(r => (r, sightings[$"{r.Relation}|{r.Obj!.Surface}"].Count)).ToList();
    }

    /// <summary>
    /// Function words are skipped; every other word must be in the vocabulary with a class other
    /// than Unknown. A surface with no words returns true.
    /// </summary>
    private static bool ObjectWordsAreClassified(PlanEvaluator.Context ctx, string surface)
    {
        foreach (var word in surface.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (ctx.Language.Classify(word).IsFunction())
                continue;
            if (!ctx.Vocab.TryGetId(word, out var id) || ctx.Vocab.Class(id) == OpClass.Unknown)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Ranks own facts by sources capped at 2 (so 2 and 10 tie), then by more content words. A fact
    /// is skipped when the other subject has a fact of the same relation with the same head word,
    /// or when it reuses a content word of an already chosen fact; at most two are returned.
    /// </summary>
    private static List<GrammarTriples.Record> Distinguishing(
        PlanEvaluator.Context ctx,
        List<(GrammarTriples.Record Fact, int Sources)> ownFacts,
        List<(GrammarTriples.Record Fact, int Sources)> otherFacts)
    {
        var otherSurfaces = otherFacts.Select(f => f.Fact).ToList();
        var chosen = new List<GrammarTriples.Record>();
        var usedWords = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (rec, _) in ownFacts.OrderByDescending(f => Math.Min(f.Sources, 2))
                     .ThenByDescending(f => ContentWords(ctx.Language, f.Fact.Obj!.Surface).Count))
        {
            var words = ContentWords(ctx.Language, rec.Obj!.Surface);
            if (words.Count == 0)
                continue;
            var head = words[^1];
            var covered = otherSurfaces.Any(o => o.Relation == rec.Relation
                && ContentWords(ctx.Language, o.Obj!.Surface) is { Count: > 0 } oc
                && string.Equals(oc[^1], head, StringComparison.OrdinalIgnoreCase));
            if (covered || words.Any(usedWords.Contains))
                continue;
            chosen.Add(rec);
            foreach (var w in words)
                usedWords.Add(w);
            if (chosen.Count == 2)
                break;
        }
        return chosen;
    }

    /// <summary>
    /// Filter sets recurse into their source and keep members that satisfy the argument, so nested
    /// filters apply in turn; unknown set kinds give an empty list.
    /// </summary>
    public static IReadOnlyList<Member> EvaluateSet(PlanEvaluator.Context ctx, SetExpr set)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(set);
        return set switch
        {
            OfTypeSet ofType => OfType(ctx, ofType.Type),
            FilterSet filter => EvaluateSet(ctx, filter.Source)
                .Where(m => SatisfiesFilter(ctx, m, filter.Argument))
                .ToList(),
            _ => []
        };
    }

    /// <summary>
    /// When a type filter finds nothing, the argument is reread as an owner and its parts, then its
    /// action objects, then its attributes are listed, stopping at the first non-empty list.
    /// </summary>
    private static PlanEvaluator.SetResult EvaluateName(PlanEvaluator.Context ctx, NamePlan plan)
    {
        var result = EvaluateSet(ctx, plan.Set);
        if (result.Count == 0
            && plan.Set is FilterSet { Source: OfTypeSet } filterSet
            && filterSet.Argument is not null)
        {
            result = HasPartsOf(ctx, filterSet.Argument);
            if (result.Count == 0)
                result = DidObjectsOf(ctx, filterSet.Argument);
            if (result.Count == 0)
                result = AttrObjectsOf(ctx, filterSet.Argument);
        }
        return new PlanEvaluator.SetResult(result);
    }

    /// <summary>
    /// Lists distinct Has or With objects of the owner in first-seen order, deduplicated by object
    /// key.
    /// </summary>
    private static List<Member> HasPartsOf(PlanEvaluator.Context ctx, string owner)
    {
        var members = new List<Member>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var key in SoftSubjectKeys(ctx, owner))
        {
            foreach (var rec in SubjectRecords(ctx, key))
            {
                if ((rec.Relation is TripleRelation.Has or TripleRelation.With) && rec.Obj is not null
                                                                                && RecordAdmissible(ctx, rec))
                {
                    var k = rec.Obj.Key();
                    if (seen.Add(k))
                        members.Add(new Member(k, rec.Obj.Surface));
                }
            }
        }
        return members;
    }

    /// <summary>
    /// Same walk as HasPartsOf but over Did facts, returning what the owner did something to.
    /// </summary>
    private static List<Member> DidObjectsOf(PlanEvaluator.Context ctx, string owner)
    {
        var members = new List<Member>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var key in SoftSubjectKeys(ctx, owner))
        {
            foreach (var rec in SubjectRecords(ctx, key))
            {
                if (rec.Relation == TripleRelation.Did && rec.Obj is not null
                                                       && RecordAdmissible(ctx, rec))
                {
                    var k = rec.Obj.Key();
                    if (seen.Add(k))
                        members.Add(new Member(k, rec.Obj.Surface));
                }
            }
        }
        return members;
    }

    /// <summary>
    /// Same walk again over Attr facts, returning the owner's attribute values.
    /// </summary>
    private static List<Member> AttrObjectsOf(PlanEvaluator.Context ctx, string owner)
    {
        var members = new List<Member>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var key in SoftSubjectKeys(ctx, owner))
        {
            foreach (var rec in SubjectRecords(ctx, key))
            {
                if (rec.Relation == TripleRelation.Attr && rec.Obj is not null
                                                        && RecordAdmissible(ctx, rec))
                {
                    var k = rec.Obj.Key();
                    if (seen.Add(k))
                        members.Add(new Member(k, rec.Obj.Surface));
                }
            }
        }
        return members;
    }

    /// <summary>
    /// Starts with the spelling variants; for owners with two or more content words it also adds up
    /// to 32 store subject keys whose content words include every owner word, e.g. "steam engine"
    /// can add "old steam engine". Which extras are added depends on the dictionary's enumeration
    /// order.
    /// </summary>
    private static List<string> SoftSubjectKeys(PlanEvaluator.Context ctx, string owner)
    {
        var keys = new List<string>();
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in SurfaceVariants(ctx, owner))
        {
            if (seenKeys.Add(key))
                keys.Add(key);
        }
        var ownerWords = ContentWords(ctx.Language, owner);
        if (ownerWords.Count < 2)
            return keys;
        var extra = 0;
        foreach (var subjKey in ctx.GrammarTriples.BySubj.Keys)
        {
            if (extra >= 32)
                break;
            if (!seenKeys.Add(subjKey))
                continue;
            var keyWords = ContentWords(ctx.Language, subjKey);
            if (keyWords.Count == 0)
                continue;
            if (!ownerWords.All(w => keyWords.Contains(w, StringComparer.OrdinalIgnoreCase)))
                continue;
            keys.Add(subjKey);
            extra++;
        }
        return keys;
    }

    /// <summary>
    /// Unwraps filter chains to the base type, so a filtered set reports the type of its innermost
    /// OfTypeSet; unknown kinds give an empty string.
    /// </summary>
    public static string TypeOf(SetExpr set)
    {
        ArgumentNullException.ThrowIfNull(set);
        return set switch
        {
            OfTypeSet ofType => ofType.Type,
            FilterSet filter => TypeOf(filter.Source),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Adds what the composed prose lacks: the first compact IsA kind not already mentioned is
    /// prepended as "&lt;Headline&gt; is/are &lt;kind&gt;.", and the longest Did object not
    /// mentioned is appended as ", who &lt;verb&gt; &lt;object&gt;.". Mentions are tested as
    /// lowercase substrings of the prose.
    /// </summary>
    private static string EnrichDescribeProse(
        PlanEvaluator.Context ctx,
        DescribePlan plan,
        string document)
    {
        var prose = document;
        var lower = prose.ToLowerInvariant();
        string? bestKind = null;
        string? bestAction = null;
        string? bestVerb = null;
        foreach (var key in SoftSubjectKeys(ctx, plan.Subject))
        {
            foreach (var rec in SubjectRecords(ctx, key))
            {
                if (rec.Obj is null || !RecordAdmissible(ctx, rec))
                    continue;
                if (rec.Relation == TripleRelation.IsA && IsCompactKindSurface(rec.Obj.Surface)
                    && !lower.Contains(rec.Obj.Surface.ToLowerInvariant(), StringComparison.Ordinal))
                {
                    var head = ctx.Language.HeadWordOf(rec.Obj.Surface).Trim().ToLowerInvariant();
                    // Kinds headed by a generic word such as "person" or "people" are skipped, so
                    // only a more specific kind can open the description.
                    if (head is "man" or "woman" or "person" or "human" or "people")
                        continue;
                    bestKind ??= rec.Obj.Surface;
                }
                else if (rec.Relation == TripleRelation.Did
                         && !lower.Contains(rec.Obj.Surface.ToLowerInvariant(), StringComparison.Ordinal))
                {
                    if (bestAction is null || rec.Obj.Surface.Length > bestAction.Length)
                    {
                        bestAction = rec.Obj.Surface;
                        bestVerb = rec.Verb;
                    }
                }
            }
        }
        if (bestKind is not null)
        {
            var headline = plan.Display.Length > 0 ? plan.Display : plan.Subject;
            // A plural headline ("wombats") takes the plural copula and a bare plural kind.
            var plural = ctx.Language.TakesPluralAgreement(headline);
            var article = plural ? string.Empty : ctx.Language.IndefiniteArticleFor(bestKind);
            var kindPhrase = string.IsNullOrEmpty(article) ? bestKind : article + " " + bestKind;
            prose = $"{CapitalizeDescribe(headline)} {ctx.Language.CopulaFor(past: false, plural: plural)} {kindPhrase}. {prose}";
            // Lowercase text is refreshed after the prepend so the action test also sees the new
            // opening sentence.
            lower = prose.ToLowerInvariant();
        }
        if (bestAction is not null && !lower.Contains(bestAction.ToLowerInvariant(), StringComparison.Ordinal))
        {
            var verb = string.IsNullOrEmpty(bestVerb) ? "did" : bestVerb;
            // Trailing periods and spaces are stripped before the clause so the sentence ends with
            // exactly one period.
            prose = prose.TrimEnd('.', ' ') + $", who {verb} {bestAction}.";
        }
        return prose;
    }

    /// <summary>
    /// Uppercases only the first character and leaves the rest as is; empty or null input is
    /// returned unchanged.
    /// </summary>
    private static string CapitalizeDescribe(string s)
    {
        if (string.IsNullOrEmpty(s))
            return s;
        return char.IsUpper(s[0]) ? s : char.ToUpperInvariant(s[0]) + s[1..];
    }

    /// <summary>
    /// When the full type finds nothing, progressively shorter suffixes are tried: "red sports car"
    /// then "sports car" then "car", stopping at the first that yields members. The seen set is
    /// shared, so no member is added twice.
    /// </summary>
    private static List<Member> OfType(PlanEvaluator.Context ctx, string type)
    {
        var members = new List<Member>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        CollectOfType(ctx, type, members, seen);
        if (members.Count > 0)
            return members;

        var words = type.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var skip = 1; skip < words.Length && members.Count == 0; skip++)
        {
            var tail = string.Join(' ', words.Skip(skip));
            if (tail.Length == 0)
                break;
            CollectOfType(ctx, tail, members, seen);
        }
        return members;
    }

    /// <summary>
    /// Finds IsA facts whose object is indexed under a spelling of the type and adds their subjects
    /// once each by key; ids beyond the record list are skipped.
    /// </summary>
    private static void CollectOfType(
        PlanEvaluator.Context ctx,
        string type,
        List<Member> members,
        HashSet<string> seen)
    {
        foreach (var objKey in SurfaceVariants(ctx, type))
        {
            if (!ctx.GrammarTriples.ByObj.TryGetValue(objKey, out var ids))
                continue;
            foreach (var id in ids)
            {
                if (id >= ctx.GrammarTriples.Records.Count)
                    continue;
                var rec = ctx.GrammarTriples.Records[(int)id];
                if (rec.Relation != TripleRelation.IsA || !RecordAdmissible(ctx, rec))
                    continue;
                var subKey = rec.Subj.Key();
                if (seen.Add(subKey))
                    members.Add(new Member(subKey, rec.Subj.Surface));
            }
        }
    }

    /// <summary>
    /// Gates applied in order: the reasoner's quality check, then not superseded for answering.
    /// Records with no provenance or reliability of 80 or more then pass; lower-reliability records
    /// need at least two sources in the strengths store and fail when there is no store.
    /// </summary>
    private static bool RecordAdmissible(PlanEvaluator.Context ctx, GrammarTriples.Record rec)
    {
        if (!GrammarReasoner.RecordIsHighQuality(rec, ctx.Vocab, ctx.Language))
            return false;
        if (Substrate.FactPrecedence.IsSupersededForAnswer(ctx.GrammarTriples, rec))
            return false;
        var source = rec.Provenance;
        if (source is null || source.Kind.Reliability() >= 80)
            return true;
        var strengths = ctx.Strengths;
        return strengths is not null && strengths.Sources(GrammarTriples.FactEdgeKey.Of(ctx.Language, rec)) >= 2;
    }

    /// <summary>
    /// A member satisfies the filter when one of its facts has an object covering every wanted
    /// content word, or a fact naming it as object has such a subject. An argument with no content
    /// words matches nothing.
    /// </summary>
    private static bool SatisfiesFilter(PlanEvaluator.Context ctx, Member member, string argument)
    {
        var wanted = ContentWords(ctx.Language, argument);
        if (wanted.Count == 0)
            return false;
        foreach (var rec in SubjectRecords(ctx, member.Key))
        {
            var obj = rec.Obj;
            if (obj is not null && SurfaceCovers(ctx.Language, obj.Surface, wanted))
                return true;
        }
        foreach (var rec in RowsOf(ctx.GrammarTriples.ByObj, ctx, member.Key))
        {
            if (SurfaceCovers(ctx.Language, rec.Subj.Surface, wanted))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Wanted words arrive singularized from ContentWords, so surface words are singularized too
    /// before the all-match. Example: wanted ["red", "car"] against "Red cars" gives {"red", "car"}
    /// and matches.
    /// </summary>
    private static bool SurfaceCovers(ILanguage lang, string surface, List<string> wanted)
    {
        var surfaceWords = surface.ToLowerInvariant()
            .Split(PoolSeparators, StringSplitOptions.RemoveEmptyEntries)
            .Select(lang.SingularizeNoun)
            .ToHashSet(StringComparer.Ordinal);
        return wanted.All(surfaceWords.Contains);
    }

    /// <summary>
    /// Any-match counterpart of SurfaceCovers; an empty wanted list returns false here rather than
    /// the vacuous true of All.
    /// </summary>
    private static bool SurfaceContainsAny(ILanguage lang, string surface, List<string> wanted)
    {
        if (wanted.Count == 0)
            return false;
        var surfaceWords = surface.ToLowerInvariant()
            .Split(PoolSeparators, StringSplitOptions.RemoveEmptyEntries)
            .Select(lang.SingularizeNoun)
            .ToHashSet(StringComparer.Ordinal);
        return wanted.Any(surfaceWords.Contains);
    }

    /// <summary>
    /// Substring tests, not whole words: " year" also matches "two years", and "every " matches
    /// anywhere in the text.
    /// </summary>
    private static bool LooksLikeCadencePhrase(string surface)
    {
        var lower = surface.ToLowerInvariant();
        if (lower.Contains("every ", StringComparison.Ordinal)) return true;
        if (lower.Contains("per ", StringComparison.Ordinal)) return true;
        if (lower.Contains("annual", StringComparison.Ordinal)) return true;
        if (lower.Contains("monthly", StringComparison.Ordinal)) return true;
        if (lower.Contains("weekly", StringComparison.Ordinal)) return true;
        if (lower.Contains("daily", StringComparison.Ordinal)) return true;
        if (lower.Contains(" year", StringComparison.Ordinal) || lower.StartsWith("year", StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Lowercases, drops function words and singularizes, keeping word order, which is why callers
    /// treat the last element as the head word.
    /// </summary>
    private static List<string> ContentWords(ILanguage lang, string phrase)
        => phrase.ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => !lang.Classify(w).IsFunction())
            .Select(lang.SingularizeNoun)
            .ToList();

    /// <summary>
    /// Lazily yields the records indexed under the key, skipping ids outside the record list; a
    /// missing key yields nothing.
    /// </summary>
    private static IEnumerable<GrammarTriples.Record> RowsOf(
        IReadOnlyDictionary<string, List<uint>> index,
        PlanEvaluator.Context ctx,
        string key)
    {
        if (!index.TryGetValue(key, out var ids))
            yield break;
        foreach (var id in ids)
        {
            if (id >= ctx.GrammarTriples.Records.Count)
                continue;
            yield return ctx.GrammarTriples.Records[(int)id];
        }
    }
    /// <summary>
    /// Concatenates lookups by key, by surface and by head, so one record can appear more than
    /// once; callers either dedupe or keep the best by Level, which repeats do not change.
    /// </summary>
    private static IEnumerable<GrammarTriples.Record> SubjectRecords(PlanEvaluator.Context ctx, string key)
    {
        return ctx.GrammarTriples.Query(key)
            .Concat(ctx.GrammarTriples.QueryBySurface(key))
            .Concat(ctx.GrammarTriples.QueryByHead(key));
    }

    /// <summary>
    /// Matches keys of the form "e" followed by one or more ASCII digits, such as "e42";
    /// StatedCount reads such subjects' surface from their first record instead of the key.
    /// </summary>
    private static bool IsEntitySubjKey(string key)
        => key.Length >= 2 && key[0] == 'e' && key.Skip(1).All(char.IsAsciiDigit);

    /// <summary>
    /// Keys are tried in order: the anchor, the joined role words, the role head, then spelling
    /// variants; each is trimmed and lowercased and kept once.
    /// </summary>
    private static IEnumerable<string> IdentityObjectKeys(
        PlanEvaluator.Context ctx,
        string anchor,
        List<string> role)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var keys = new List<string>();
        AddKey(anchor);
        if (role.Count > 0)
        {
            AddKey(string.Join(' ', role));
            AddKey(role[^1]);
        }
        foreach (var variant in SurfaceVariants(ctx, anchor))
            AddKey(variant);
        return keys;

        void AddKey(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return;
            var key = raw.Trim().ToLowerInvariant();
            if (seen.Add(key))
                keys.Add(key);
        }
    }

    /// <summary>
    /// A filtered set first looks for a fact that states the count; only when none is found are
    /// members enumerated and counted.
    /// </summary>
    private static CountResult EvaluateCount(PlanEvaluator.Context ctx, CountPlan plan)
    {
        var type = TypeOf(plan.Set);
        if (plan.Set is FilterSet filter && StatedCount(ctx, filter.Argument, type) is { } stated)
            return new CountResult(stated.Count, type, Completeness.Stated, stated.Fact, []);
        var members = EvaluateSet(ctx, plan.Set);
        return new CountResult(members.Count, type, Completeness.PartialEnumeration, null, members);
    }

    /// <summary>
    /// Collects hard records about the anchor, including for multi-word anchors those under a
    /// single anchor word whose subject words all lie within the anchor. A possessive record whose
    /// object holds a number and a type word answers at once unless it is distributive, which is
    /// kept only as a fallback. Failing that, the windowed co-occurrence store scores a wider pool.
    /// </summary>
    private static (double Count, string Fact)? StatedCount(PlanEvaluator.Context ctx, string anchor, string type)
    {
        var typeVariants = SurfaceVariants(ctx, type);
        var anchorLower = anchor.ToLowerInvariant();
        var anchorWords = anchorLower.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => !ctx.Language.Classify(w).IsFunction())
            .ToList();
        var anchorContent = ContentWords(ctx.Language, anchor).ToHashSet(StringComparer.Ordinal);
        var hard = new List<GrammarTriples.Record>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var rec in SubjectRecords(ctx, anchorLower))
            AddHard(rec);
        if (anchorWords.Count > 1)
        {
            foreach (var word in anchorWords)
            {
                foreach (var rec in SubjectRecords(ctx, word))
                {
                    var subjWords = ContentWords(ctx.Language, rec.Subj.Surface);
                    if (subjWords.Count > 0 && subjWords.All(anchorContent.Contains))
                        AddHard(rec);
                }
            }
        }
        // Possessive verbs are those AcceptableVerbs takes as "have" among the hard records'
        // verbs; Has and With relations qualify regardless.
        var possessive = AcceptableVerbs(ctx, "have", hard.Select(r => r.Verb));
        (double Count, string Fact)? distributive = null;
        foreach (var rec in hard)
        {
            if (rec.Obj is null || !IsPossessive(rec))
                continue;
            // With no typeId or windowed store, only exact type-variant words match, so typeMatch
            // is 0 or 1 here.
            var (count, typeMatch) = ReadCountObject(ctx, rec.Obj.Surface, typeVariants, null, null);
            if (count is not { } value || typeMatch < 1)
                continue;
            if (!DistributiveScope(ctx, rec))
                return (value, FactText(rec));
            distributive ??= (value, FactText(rec));
        }
        if (distributive is { } found)
            return found;

        // The pooled path needs both the windowed store and a type lemma that it knows; otherwise
        // no count is stated.
        var windowed = ctx.Windowed;
        if (windowed is null)
            return null;
        var typeLemma = ctx.Language.SingularizeNoun(type.ToLowerInvariant());
        if (!ctx.Vocab.TryGetId(typeLemma, out var typeId) || !windowed.Has(typeId))
            return null;
        var pool = hard.Select(r => (Rec: r, Weight: 1.0)).ToList();
        // Only single-word anchors known to the windowed store widen the pool: every store subject
        // whose head word has similarity of at least 0.5 to the anchor contributes its admissible
        // records, weighted by that similarity and skipping records already in the hard list.
        if (anchorWords.Count == 1
            && ctx.Vocab.TryGetId(ctx.Language.SingularizeNoun(anchorWords[0], InVocab), out var anchorId)
            && windowed.Has(anchorId))
        {
            foreach (var (subjKey, ids) in ctx.GrammarTriples.BySubj)
            {
                string subjSurface;
                if (IsEntitySubjKey(subjKey))
                {
                    if (ids.Count == 0)
                        continue;
                    subjSurface = ctx.GrammarTriples.Records[(int)ids[0]].Subj.Surface.ToLowerInvariant();
                }
                else
                {
                    subjSurface = subjKey;
                }
                var parts = subjSurface.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var head = parts.Length > 0 ? parts[^1] : subjSurface;
                if (!ctx.Vocab.TryGetId(ctx.Language.SingularizeNoun(head, InVocab), out var headId)
                    || !windowed.Has(headId))
                    continue;
                var similarity = windowed.Similarity(headId, anchorId);
                if (similarity < 0.5)
                    continue;
                foreach (var id in ids)
                {
                    if (id >= ctx.GrammarTriples.Records.Count)
                        continue;
                    var rec = ctx.GrammarTriples.Records[(int)id];
                    if (rec.Obj is not null && RecordAdmissible(ctx, rec) && !seen.Contains(RecordKey(rec)))
                        pool.Add((rec, similarity));
                }
            }
        }
        var poolVerbs = AcceptableVerbs(ctx, "have", pool.Select(p => p.Rec.Verb));
        // Non-distributive facts are preferred; distributive ones are tried only when no
        // non-distributive fact yields a count.
        return BestPooled(false) ?? BestPooled(true);

        // Identifies a record by article, sentence, subject, verb and object so the same fact
        // reached through several lookups is pooled once.
        static string RecordKey(GrammarTriples.Record rec)
            => $"{rec.ArticleId}|{rec.SentenceIdx}|{rec.Subj.Surface}|{rec.Verb}|{rec.Obj?.Surface}";

        void AddHard(GrammarTriples.Record rec)
        {
            if (seen.Add(RecordKey(rec)))
                hard.Add(rec);
        }

        bool IsPossessive(GrammarTriples.Record rec)
            => rec.Relation is TripleRelation.Has or TripleRelation.With
               || possessive.Contains(rec.Verb.ToLowerInvariant());

        bool InVocab(string w) => ctx.Vocab.TryGetId(w, out _);

        (double Count, string Fact)? BestPooled(bool distributiveOnly)
        {
            (double Score, double Count, GrammarTriples.Record Rec)? best = null;
            (double Score, double Count)? rival = null;
            // Score is weight × typeMatch and must be at least 0.5. A rival is the best-scoring
            // candidate with a different count; if it reaches half the winner's score the answer
            // is ambiguous and null. Example: winner 0.9 with 4, rival 0.5 with 6 gives null;
            // rival 0.4 lets 4 stand.
            foreach (var (rec, weight) in pool)
            {
                if (rec.Obj is null || DistributiveScope(ctx, rec) != distributiveOnly)
                    continue;
                if (!(rec.Relation is TripleRelation.Has or TripleRelation.With
                      || poolVerbs.Contains(rec.Verb.ToLowerInvariant())))
                    continue;
                var (count, typeMatch) = ReadCountObject(ctx, rec.Obj.Surface, typeVariants, typeId, windowed);
                if (count is not { } value)
                    continue;
                var score = weight * typeMatch;
                if (score < 0.5)
                    continue;
                if (best is null || score > best.Value.Score)
                {
                    // When a new best displaces an old one with a different count, the old best
                    // becomes the rival, since it outscored any earlier rival.
                    if (best is { } previous && Math.Abs(previous.Count - value) > 1e-9)
                        rival = (previous.Score, previous.Count);
                    best = (score, value, rec);
                }
                else if (Math.Abs(best.Value.Count - value) > 1e-9)
                {
                    if (rival is null || score > rival.Value.Score)
                        rival = (score, value);
                }
            }
            if (best is not { } winner)
                return null;
            if (rival is { } second && second.Score >= 0.5 * winner.Score)
                return null;
            return (winner.Count, FactText(winner.Rec));
        }
    }

    /// <summary>
    /// A fact is distributive when any modifier token is a universal quantifier in the language;
    /// records without modifiers never are.
    /// </summary>
    private static bool DistributiveScope(PlanEvaluator.Context ctx, GrammarTriples.Record rec)
    {
        if (rec.ModifiersJoined.Length == 0)
            return false;
        foreach (var tok in rec.ModifiersJoined.ToLowerInvariant()
                     .Split(PoolSeparators, StringSplitOptions.RemoveEmptyEntries))
        {
            if (ctx.Language.IsUniversalQuantifier(tok))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Always renders with "has", whatever the record's verb, and appends modifiers with spaces in
    /// place of '|'.
    /// </summary>
    private static string FactText(GrammarTriples.Record rec)
    {
        var modifiers = rec.ModifiersJoined.Length > 0
            ? " " + rec.ModifiersJoined.Replace("|", " ")
            : string.Empty;
        return rec.Subj.Surface + " has " + rec.Obj!.Surface + modifiers;
    }

    /// <summary>
    /// Scans the object's words: a numeric or spelled-out number sets the count, so the last number
    /// wins; an exact type variant sets the match to 1.0; otherwise, when a windowed store and type
    /// id are given, the best similarity of a known word to the type is kept.
    /// </summary>
    private static (double? Count, double TypeMatch) ReadCountObject(
        PlanEvaluator.Context ctx,
        string objSurface,
        HashSet<string> typeVariants,
        uint? typeId,
        IWindowedCooccurrence? windowed)
    {
        double? count = null;
        var typeMatch = 0.0;
        foreach (var word in objSurface.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (double.TryParse(word, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var number))
            {
                count = number;
            }
            else if (ctx.Language.NumberWordValue(word) is { } spelled)
            {
                count = spelled;
            }
            else if (typeVariants.Contains(word))
            {
                typeMatch = 1.0;
            }
            else if (windowed is not null && typeId is { } tid)
            {
                if (ctx.Vocab.TryGetId(ctx.Language.SingularizeNoun(word, s => ctx.Vocab.TryGetId(s, out _)), out var wordId)
                    && windowed.Has(wordId))
                {
                    typeMatch = Math.Max(typeMatch, windowed.Similarity(wordId, tid));
                }
            }
        }
        return (count, typeMatch);
    }

    /// <summary>
    /// Returns the first member, in set order, that has an IsA or Attr fact whose object contains
    /// the property word and a word singularizing to the type, such as "longest river" for property
    /// "longest" and type "river". No values are compared; the stated superlative decides.
    /// </summary>
    private static ExtremeResult? EvaluateExtreme(PlanEvaluator.Context ctx, ExtremePlan plan)
    {
        var property = plan.Property.ToLowerInvariant();
        var type = ctx.Language.SingularizeNoun(TypeOf(plan.Set));
        foreach (var member in EvaluateSet(ctx, plan.Set))
        {
            foreach (var rec in SubjectRecords(ctx, member.Key))
            {
                if (rec.Relation is not (TripleRelation.IsA or TripleRelation.Attr)
                    || rec.Obj is null || !RecordAdmissible(ctx, rec))
                    continue;
                var words = rec.Obj.Surface.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (!words.Contains(property))
                    continue;
                if (words.Any(w => string.Equals(ctx.Language.SingularizeNoun(w), type, StringComparison.Ordinal)))
                    return new ExtremeResult(member, RenderFact(ctx.Language, rec));
            }
        }
        return null;
    }

    /// <summary>
    /// Picks the member whose stated value is closest to the reference, keeping the earlier member
    /// on a tie. Example: reference 100 with values 90 and 108 chooses 108 (distance 8).
    /// </summary>
    private static NearestResult? EvaluateNearest(PlanEvaluator.Context ctx, NearestPlan plan)
    {
        var propWords = ContentWords(ctx.Language, plan.Property);
        if (propWords.Count == 0)
            return null;
        Member? winner = null;
        var winnerValue = 0.0;
        var bestDistance = double.MaxValue;
        var considered = 0;
        foreach (var member in EvaluateSet(ctx, plan.Set))
        {
            if (StatedPropertyValue(ctx, member, propWords) is not { } value)
                continue;
            considered++;
            var distance = Math.Abs(value - plan.Reference);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                winnerValue = value;
                winner = member;
            }
        }
        return winner is null
            ? null
            : new NearestResult(winner, winnerValue, plan.Property, plan.Reference, considered);
    }

    /// <summary>
    /// Uses the first record whose object and modifier tokens include every property word and also
    /// contain a number, returning the first numeric token; matching records without a number are
    /// passed over.
    /// </summary>
    private static double? StatedPropertyValue(PlanEvaluator.Context ctx, Member member, List<string> propWords)
    {
        foreach (var rec in SubjectRecords(ctx, member.Key))
        {
            if (rec.Obj is null)
                continue;
            var tokens = (rec.Obj.Surface + " " + rec.ModifiersJoined).ToLowerInvariant()
                .Split(PoolSeparators, StringSplitOptions.RemoveEmptyEntries);
            var bare = tokens.Select(ctx.Language.SingularizeNoun).ToHashSet(StringComparer.Ordinal);
            if (!propWords.All(bare.Contains))
                continue;
            foreach (var tok in tokens)
            {
                if (double.TryParse(tok, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var number))
                    return number;
            }
        }
        return null;
    }

    /// <summary>
    /// Tries justifications in a fixed order, returning the first found: exact attribute (for the
    /// subject, then its last word), kind membership, reversed kind membership, part of the
    /// subject, subject as part of the property, an action, then a location.
    /// </summary>
    private static HoldsResult? EvaluateHolds(PlanEvaluator.Context ctx, HoldsPlan plan)
    {
        var attr = BestAttributeFact(ctx, plan.Subject, plan.Property);
        if (attr is null)
        {
            var subjectWords = plan.Subject.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (subjectWords.Length > 1)
                attr = BestAttributeFact(ctx, subjectWords[^1], plan.Property);
        }
        if (attr is not null)
            return new HoldsResult(attr.Subj.Surface, plan.Property, attr.Level, RenderFact(ctx.Language, attr));

        var kind = BestKindMembership(ctx, plan.Subject, plan.Property);
        if (kind is not null)
            return kind;
        // Reversal is tried when the subject reads like a kind and the property does not, since
        // the two may have been parsed in the wrong order.
        if (LooksLikeKindComplement(ctx, plan.Subject) && !LooksLikeKindComplement(ctx, plan.Property))
        {
            var reversed = BestKindMembership(ctx, plan.Property, plan.Subject);
            if (reversed is not null)
                return reversed;
        }

        var part = BestPartOfRecord(ctx, plan.Subject, plan.Property);
        if (part is not null)
        {
            // A record with the default Level is reported as Instance.
            var level = part.Level == default ? GeneralizationLevel.Instance : part.Level;
            return new HoldsResult(part.Subj.Surface, plan.Property, level, RenderFact(ctx.Language, part),
                PartMembership: true);
        }
        // The whole-part check is skipped in the same case where kind reversal was tried, when the
        // subject looks like a kind and the property does not.
        if (!LooksLikeKindComplement(ctx, plan.Subject) || LooksLikeKindComplement(ctx, plan.Property))
        {
            var whole = BestPartOfRecord(ctx, plan.Property, plan.Subject);
            if (whole is not null)
            {
                var level = whole.Level == default ? GeneralizationLevel.Instance : whole.Level;
                return new HoldsResult(plan.Subject, plan.Property, level, RenderFact(ctx.Language, whole),
                    PartMembership: true, PartIsSubject: true);
            }
        }

        var action = BestDidObjectFact(ctx, plan.Subject, plan.Property);
        if (action is not null)
        {
            var level = action.Level == default ? GeneralizationLevel.Instance : action.Level;
            return new HoldsResult(action.Subj.Surface, plan.Property, level, RenderFact(ctx.Language, action),
                ActionMembership: true);
        }

        var located = BestAtLocFact(ctx, plan.Subject, plan.Property);
        if (located is not null)
        {
            var level = located.Level == default ? GeneralizationLevel.Instance : located.Level;
            return new HoldsResult(located.Subj.Surface, plan.Property, level, RenderFact(ctx.Language, located),
                KindMembership: true,
                KindPremises: [located.Subj.Surface + " is in " + located.Obj!.Surface]);
        }
        return null;
    }

    /// <summary>
    /// Picks the highest-Level admissible AtLoc fact whose object covers or shares any place word,
    /// stopping at the first spelling variant with a hit.
    /// </summary>
    private static GrammarTriples.Record? BestAtLocFact(PlanEvaluator.Context ctx, string subject, string place)
    {
        var wanted = ContentWords(ctx.Language, place);
        if (wanted.Count == 0)
            return null;
        GrammarTriples.Record? best = null;
        foreach (var subjKey in SurfaceVariants(ctx, subject))
        {
            foreach (var rec in SubjectRecords(ctx, subjKey))
            {
                if (rec.Relation != TripleRelation.AtLoc || rec.Obj is null || !RecordAdmissible(ctx, rec))
                    continue;
                if (!SurfaceCovers(ctx.Language, rec.Obj.Surface, wanted)
                    && !SurfaceContainsAny(ctx.Language, rec.Obj.Surface, wanted))
                    continue;
                if (best is null || rec.Level > best.Level)
                    best = rec;
            }
            if (best is not null)
                break;
        }
        return best;
    }

    /// <summary>
    /// Also accepts an action whose object's content words all appear in the property, so a shorter
    /// stated object still counts; highest Level wins within the first variant that yields one.
    /// </summary>
    private static GrammarTriples.Record? BestDidObjectFact(PlanEvaluator.Context ctx, string subject, string property)
    {
        var wanted = ContentWords(ctx.Language, property);
        if (wanted.Count == 0)
            return null;
        GrammarTriples.Record? best = null;
        foreach (var subjKey in SurfaceVariants(ctx, subject))
        {
            foreach (var rec in SubjectRecords(ctx, subjKey))
            {
                if (rec.Relation != TripleRelation.Did || rec.Obj is null || !RecordAdmissible(ctx, rec))
                    continue;
                if (!SurfaceCovers(ctx.Language, rec.Obj.Surface, wanted)
                    && !SurfaceContainsAny(ctx.Language, rec.Obj.Surface, wanted))
                {
                    var objWords = ContentWords(ctx.Language, rec.Obj.Surface);
                    if (objWords.Count == 0)
                        continue;
                    if (!objWords.All(w => wanted.Contains(w, StringComparer.OrdinalIgnoreCase)))
                        continue;
                }
                if (best is null || rec.Level > best.Level)
                    best = rec;
            }
            if (best is not null)
                break;
        }
        return best;
    }

    /// <summary>
    /// Agent-role nouns and kind-anchor nouns count as kinds at once; otherwise any uppercase
    /// letter marks a name and returns false; remaining heads count when classed as common nouns,
    /// singular or as given.
    /// </summary>
    private static bool LooksLikeKindComplement(PlanEvaluator.Context ctx, string surface)
    {
        if (string.IsNullOrWhiteSpace(surface))
            return false;
        var stripped = ctx.Language.StripLeadingDeterminer(surface.Trim()).ToLowerInvariant();
        if (stripped.Length == 0)
            return false;
        var head = ctx.Language.HeadWordOf(stripped).Trim().ToLowerInvariant();
        if (head.Length == 0)
            head = stripped;
        if (ctx.Language.IsAgentRoleNoun(head))
            return true;
        if (ctx.Language.KindAnchorNouns.ContainsKey(head))
            return true;
        if (surface.Trim().Any(char.IsUpper))
            return false;
        var bare = ctx.Language.SingularizeNoun(head, w => ctx.Vocab.TryGetId(w, out _));
        if (bare.Length == 0)
            bare = head;
        return ctx.Language.Classify(bare) == OpClass.CommonNoun
               || ctx.Language.Classify(head) == OpClass.CommonNoun;
    }

    /// <summary>
    /// First looks for a direct IsA fact whose subject is a variant of the subject and whose object
    /// equals or contains the singular category, keeping the highest Level. If none, asks the
    /// reasoner for a kind-of chain over every pair of spelling variants and reports the first
    /// chain with its premises.
    /// </summary>
    private static HoldsResult? BestKindMembership(PlanEvaluator.Context ctx, string subject, string category)
    {
        var categoryBare = ctx.Language.SingularizeNoun(category, InVocab).ToLowerInvariant();
        GrammarTriples.Record? best = null;
        foreach (var subjKey in SurfaceVariants(ctx, subject))
        {
            foreach (var rec in SubjectRecords(ctx, subjKey))
            {
                if (rec.Relation != TripleRelation.IsA || rec.Obj is null || !RecordAdmissible(ctx, rec))
                    continue;
                // The subject check accepts the record's surface, its singular, or its key, so
                // rows reached through head or surface lookups about other subjects are excluded.
                if (!string.Equals(rec.Subj.Surface, subjKey, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(ctx.Language.SingularizeNoun(rec.Subj.Surface, InVocab), subjKey,
                        StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(rec.Subj.Key(), subjKey, StringComparison.OrdinalIgnoreCase))
                    continue;
                var exact = string.Equals(
                    ctx.Language.SingularizeNoun(rec.Obj.Surface, InVocab).ToLowerInvariant(),
                    categoryBare, StringComparison.Ordinal);
                var contained = !exact
                    && ContentWords(ctx.Language, rec.Obj.Surface).Contains(categoryBare, StringComparer.OrdinalIgnoreCase);
                if (!exact && !contained)
                    continue;
                if (best is null || rec.Level > best.Level)
                    best = rec;
            }
        }
        if (best is not null)
        {
            var level = best.Level == default ? GeneralizationLevel.Instance : best.Level;
            return new HoldsResult(best.Subj.Surface, category, level, RenderFact(ctx.Language, best),
                KindMembership: true,
                KindPremises: [best.Subj.Surface + " is a " + best.Obj!.Surface]);
        }
        foreach (var subjForm in SurfaceVariants(ctx, subject))
        {
            foreach (var categoryForm in SurfaceVariants(ctx, category))
            {
                var chain = GrammarReasoner.IsKindOf(ctx.GrammarTriples, ctx.Vocab, subjForm, categoryForm);
                if (chain is null || chain.Count == 0)
                    continue;
                var first = chain[0];
                var premises = chain.Select(s => s.From + " is a " + s.To).ToList();
                var level = first.Record.Level == default ? GeneralizationLevel.Instance : first.Record.Level;
                return new HoldsResult(first.From, category, level, string.Join("; ", premises),
                    KindMembership: true, KindPremises: premises);
            }
        }
        return null;

        bool InVocab(string w) => ctx.Vocab.TryGetId(w, out _);
    }

    /// <summary>
    /// Highest Level among exact attribute matches; null when none exist.
    /// </summary>
    private static GrammarTriples.Record? BestAttributeFact(PlanEvaluator.Context ctx, string subject, string property)
    {
        GrammarTriples.Record? best = null;
        foreach (var rec in AttributeFacts(ctx, subject, property))
        {
            if (best is null || rec.Level > best.Level)
                best = rec;
        }
        return best;
    }

    /// <summary>
    /// Lazily yields admissible Attr facts whose whole object equals the property
    /// case-insensitively; partial matches do not count.
    /// </summary>
    private static IEnumerable<GrammarTriples.Record> AttributeFacts(PlanEvaluator.Context ctx, string subject, string property)
    {
        var wanted = property.ToLowerInvariant();
        foreach (var subjKey in SurfaceVariants(ctx, subject))
        {
            foreach (var rec in SubjectRecords(ctx, subjKey))
            {
                if (rec.Relation == TripleRelation.Attr && rec.Obj is not null && RecordAdmissible(ctx, rec)
                    && string.Equals(rec.Obj.Surface.ToLowerInvariant(), wanted, StringComparison.Ordinal))
                {
                    yield return rec;
                }
            }
        }
    }

    /// <summary>
    /// Both sides are evaluated recursively and must yield a number; only Add and Subtract are
    /// computed, and NaN, infinite or out-of-range results give null. Example: left 10, right 3,
    /// Subtract gives 7; with range (0, 5) the result is null. Range bounds are inclusive.
    /// </summary>
    private static ScalarResult? EvaluateArithmetic(PlanEvaluator.Context ctx, ArithmeticPlan plan)
    {
        if (ScalarOf(Evaluate(ctx, plan.Left)) is not { } left)
            return null;
        if (ScalarOf(Evaluate(ctx, plan.Right)) is not { } right)
            return null;
        var value = plan.Op switch
        {
            ArithmeticOp.Subtract => left - right,
            ArithmeticOp.Add => left + right,
            _ => double.NaN
        };
        if (double.IsNaN(value) || double.IsInfinity(value))
            return null;
        if (plan.PlausibleRange is { } range && (value < range.Item1 || value > range.Item2))
            return null;
        return new ScalarResult(value, left, right, plan.Op);
    }

    /// <summary>
    /// Set results supply their first numeric member; scalar results supply their value; everything
    /// else yields null.
    /// </summary>
    private static double? ScalarOf(PlanEvaluator.Result? result) => result switch
    {
        SetResult { Members.Count: > 0 } set => FirstNumeric(set.Members),
        ScalarResult scalar => scalar.Value,
        _ => null
    };

    /// <summary>
    /// For each member in order, a year-like token inside the surface is preferred, then the whole
    /// surface parsed as a number; the first member yielding either wins.
    /// </summary>
    private static double? FirstNumeric(IReadOnlyList<Member> members)
    {
        foreach (var member in members)
        {
            if (YearOf(member.Surface) is { } year)
                return year;
            if (double.TryParse(member.Surface, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var number))
                return number;
        }
        return null;
    }

    /// <summary>
    /// Returns the first token of three or four characters that parses to an integer from 1 to
    /// 2999, so "950" qualifies while "12" and "30000" do not.
    /// </summary>
    private static int? YearOf(string surface)
    {
        foreach (var tok in surface.Split(PoolSeparators, StringSplitOptions.RemoveEmptyEntries))
        {
            if (tok.Length is 3 or 4
                && int.TryParse(tok, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var year)
                && year > 0 && year < 3000)
                return year;
        }
        return null;
    }

    /// <summary>
    /// Projects from an anchor along one path chosen by Via and Direction, checked in order:
    /// Identity, Reverse, CuedLocation, CuedTime, Attribute, HasPart, AttributeValue,
    /// AttributePhrase, and otherwise forward Did objects. AddEnd collects members once each by
    /// key.
    /// </summary>
    private static SetResult EvaluateProject(PlanEvaluator.Context ctx, ProjectPlan plan)
    {
        var members = new List<Member>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (plan.Via == ProjectVia.Identity)
        {
            // Identity finds who holds the role named by the anchor. Candidates come from IsA
            // facts whose object contains the role words, reached by exact keys and by role head.
            // Subjects whose words are a strict subset of another candidate's are dropped; the
            // rest are ranked non-past first, then by sightings, and only the top one is returned.
            var role = ContentWords(ctx.Language, plan.Anchor);
            if (role.Count == 0)
                return new SetResult(members);
            var holders = new List<(GrammarTriples.Record Rec, int Score)>();
            var sightings = new Dictionary<string, HashSet<(uint, uint)>>(StringComparer.OrdinalIgnoreCase);
            var roleHead = role[^1];
            var considered = new HashSet<string>(StringComparer.Ordinal);
            foreach (var key in IdentityObjectKeys(ctx, plan.Anchor, role))
            {
                foreach (var rec in RowsOf(ctx.GrammarTriples.ByObj, ctx, key))
                    ConsiderHolder(rec);
            }
            foreach (var rec in RowsOf(ctx.GrammarTriples.ByObjHead, ctx, roleHead))
                ConsiderHolder(rec);
            var agents = PlausibleAgents(ctx, holders.Select(h => h.Rec).ToList());
            var ranked = agents
                .Select(r => (Rec: r, Words: ContentWords(ctx.Language, r.Subj.Surface),
                    Sightings: sightings[r.Subj.Surface.ToLowerInvariant()].Count))
                .ToList();
            var best = ranked
                .Where(r => !ranked.Any(o => o.Words.Count > r.Words.Count && r.Words.All(o.Words.Contains)))
                .OrderByDescending(r => r.Rec.Tense == FactTense.NonPast)
                .ThenByDescending(r => r.Sightings)
                .ToList();
            if (best.Count > 0)
                AddEnd(best[0].Rec.Subj);
            return new SetResult(members);

            // Rejects non-IsA, past-tense and inadmissible rows and repeats of the same sentence
            // fact; the object must end with the role head and contain every role word.
            void ConsiderHolder(GrammarTriples.Record rec)
            {
                if (rec.Relation != TripleRelation.IsA || rec.Obj is null || rec.Tense == FactTense.Past
                    || !RecordAdmissible(ctx, rec))
                    return;
                var tag = $"{rec.ArticleId}|{rec.SentenceIdx}|{rec.Subj.Surface}|{rec.Obj.Surface}";
                if (!considered.Add(tag))
                    return;
                var objWords = ContentWords(ctx.Language, rec.Obj.Surface);
                if (objWords.Count == 0
                    || !string.Equals(objWords[^1], roleHead, StringComparison.Ordinal)
                    || !role.All(objWords.Contains))
                    return;
                var subjWords = ContentWords(ctx.Language, rec.Subj.Surface);
                // Skips subjects that only restate the role, such as "the president" for role
                // "president": they share a role word and have as many content words as the role.
                if (role.Any(subjWords.Contains) && subjWords.Count == role.Count)
                    return;
                // Each subject is kept once; later rows only add their (article, sentence) pair to
                // its sightings.
                var subjLower = rec.Subj.Surface.ToLowerInvariant();
                if (sightings.TryGetValue(subjLower, out var docs))
                {
                    docs.Add((rec.ArticleId, rec.SentenceIdx));
                    return;
                }
                sightings[subjLower] = [(rec.ArticleId, rec.SentenceIdx)];
                holders.Add((rec, 0));
            }
        }

        // Reverse finds who did something to the anchor: Did facts with the anchor as object,
        // tried by exact surface, then by head word, then, for anchors of two or more content
        // words, by matching each word's head index with an object whose content nests with the
        // anchor's. Verb filtering, sense filtering and agent filtering follow.
        if (plan.Direction == ProjectDirection.Reverse)
        {
            var found = new List<GrammarTriples.Record>();
            foreach (var surface in AnchorSurfaces(ctx, plan.Anchor))
            {
                foreach (var rec in RowsOf(ctx.GrammarTriples.ByObj, ctx, surface))
                {
                    if (rec.Relation == TripleRelation.Did && RecordAdmissible(ctx, rec))
                        found.Add(rec);
                }
                if (found.Count > 0)
                    break;
            }
            if (found.Count == 0)
            {
                foreach (var surface in AnchorSurfaces(ctx, plan.Anchor))
                {
                    foreach (var rec in RowsOf(ctx.GrammarTriples.ByObjHead, ctx, surface))
                    {
                        if (rec.Relation == TripleRelation.Did && RecordAdmissible(ctx, rec))
                            found.Add(rec);
                    }
                    if (found.Count > 0)
                        break;
                }
            }
            if (found.Count == 0)
            {
                var anchorContent = ContentWords(ctx.Language, plan.Anchor);
                if (anchorContent.Count >= 2)
                {
                    // Deduplicates across the per-word lookups by a combined hash of subject,
                    // verb, article and object.
                    var visited = new HashSet<int>();
                    foreach (var word in anchorContent)
                    {
                        foreach (var rec in RowsOf(ctx.GrammarTriples.ByObjHead, ctx, word))
                        {
                            if (rec.Relation != TripleRelation.Did || rec.Obj is null || !RecordAdmissible(ctx, rec))
                                continue;
                            var hash = HashCode.Combine(rec.Subj.Surface, rec.Verb, rec.ArticleId, rec.Obj.Surface);
                            if (visited.Add(hash) && ObjectContentIncluded(ctx.Language, anchorContent, rec.Obj.Surface))
                                found.Add(rec);
                        }
                    }
                }
            }
            // Keeps only facts whose verb is acceptable for the selector, then drops those from
            // other senses of the anchor.
            var accept = AcceptableVerbs(ctx, plan.Selector, found.Select(r => r.Verb));
            var matching = found.Where(r => accept.Contains(r.Verb.ToLowerInvariant())).ToList();
            matching = SenseCoherentWithAnchor(ctx, matching, plan.Anchor);
            foreach (var rec in PlausibleAgents(ctx, matching))
                AddEnd(rec.Subj);
            return new SetResult(members);
        }

        var subjectKeys = SoftSubjectKeys(ctx, plan.Anchor);
        // Location projection keeps AtLoc objects whose modifiers carry the cue and that are not
        // superseded, stopping at the first subject key with hits; this path does not apply
        // RecordAdmissible.
        if (plan.Via == ProjectVia.CuedLocation)
        {
            foreach (var key in subjectKeys)
            {
                foreach (var rec in SubjectRecords(ctx, key))
                {
                    if (rec.Obj is not null && rec.Relation == TripleRelation.AtLoc
                        && ModifierCarriesCue(ctx.Language, rec, plan.Selector)
                        && !Substrate.FactPrecedence.IsSupersededForAnswer(ctx.GrammarTriples, rec))
                        AddEnd(rec.Obj);
                }
                if (members.Count > 0)
                    break;
            }
            return new SetResult(members);
        }
        // Time projection keeps When objects carrying the cue whose surface contains a year-like
        // token.
        if (plan.Via == ProjectVia.CuedTime)
        {
            foreach (var variant in SurfaceVariants(ctx, plan.Anchor))
            {
                foreach (var rec in SubjectRecords(ctx, variant))
                {
                    if (rec.Relation == TripleRelation.When && rec.Obj is not null
                        && ModifierCarriesCue(ctx.Language, rec, plan.Selector)
                        && YearOf(rec.Obj.Surface) is not null)
                        AddEnd(rec.Obj);
                }
                if (members.Count > 0)
                    break;
            }
            return new SetResult(members);
        }
        // Exact attribute values of the anchor, falling back to those of the anchor's last word
        // when the full anchor has none.
        if (plan.Via == ProjectVia.Attribute)
        {
            foreach (var rec in AttributeFacts(ctx, plan.Anchor, plan.Selector))
                AddEnd(rec.Obj);
            if (members.Count == 0)
            {
                var anchorWords = plan.Anchor.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (anchorWords.Length > 1)
                {
                    foreach (var rec in AttributeFacts(ctx, anchorWords[^1], plan.Selector))
                        AddEnd(rec.Obj);
                }
            }
            return new SetResult(members);
        }
        if (plan.Via == ProjectVia.HasPart)
            return new SetResult(HasPartsOf(ctx, plan.Anchor));
        // Keeps IsA or Attr values that fall in the selector's category, stopping at the first
        // subject key with any.
        if (plan.Via == ProjectVia.AttributeValue)
        {
            foreach (var key in subjectKeys)
            {
                foreach (var rec in SubjectRecords(ctx, key))
                {
                    if (rec.Obj is null || !RecordAdmissible(ctx, rec)
                        || rec.Relation is not (TripleRelation.IsA or TripleRelation.Attr))
                        continue;
                    if (ValueInCategory(ctx, rec.Obj.Surface, plan.Selector))
                        AddEnd(rec.Obj);
                }
                if (members.Count > 0)
                    break;
            }
            return new SetResult(members);
        }
        // Prefers attribute objects sharing a selector word; when a key has none, cadence-like
        // attributes are taken instead. The loop stops at the first key yielding either kind.
        if (plan.Via == ProjectVia.AttributePhrase)
        {
            var selectorWords = ContentWords(ctx.Language, plan.Selector);
            var direct = new List<GrammarTriples.Record>();
            var cadence = new List<GrammarTriples.Record>();
            foreach (var key in subjectKeys)
            {
                foreach (var rec in SubjectRecords(ctx, key))
                {
                    if (rec.Relation != TripleRelation.Attr || rec.Obj is null || !RecordAdmissible(ctx, rec))
                        continue;
                    var surface = rec.Obj.Surface;
                    if (selectorWords.Count > 0 && SurfaceContainsAny(ctx.Language, surface, selectorWords))
                        direct.Add(rec);
                    else if (LooksLikeCadencePhrase(surface))
                        cadence.Add(rec);
                }
                if (direct.Count > 0)
                    break;
                if (cadence.Count > 0)
                    break;
            }
            foreach (var rec in direct.Count > 0 ? direct : cadence)
                AddEnd(rec.Obj);
            return new SetResult(members);
        }

        // Default forward projection: Did objects from the first subject key with any.
        var did = new List<GrammarTriples.Record>();
        foreach (var key in subjectKeys)
        {
            foreach (var rec in SubjectRecords(ctx, key))
            {
                if (rec.Relation == TripleRelation.Did && rec.Obj is not null && RecordAdmissible(ctx, rec))
                    did.Add(rec);
            }
            if (did.Count > 0)
                break;
        }
        List<GrammarTriples.Record> chosen;
        // A "*" or empty selector accepts every verb; otherwise verbs are filtered, and when no
        // verb qualifies every Did fact is used.
        if (plan.Selector is "*" or "")
        {
            chosen = did;
        }
        else
        {
            var acceptForward = AcceptableVerbs(ctx, plan.Selector, did.Select(r => r.Verb));
            chosen = did.Where(r => acceptForward.Contains(r.Verb.ToLowerInvariant())).ToList();
            if (chosen.Count == 0)
                chosen = did;
        }
        // Groups by object key, keeps the best-scoring fact per object, orders by score then
        // surface, and returns at most eight objects.
        foreach (var rec in chosen
                     .GroupBy(r => r.Obj!.Key(), StringComparer.OrdinalIgnoreCase)
                     .Select(g => g.OrderByDescending(r => ObjectListScore(ctx, r)).First())
                     .OrderByDescending(r => ObjectListScore(ctx, r))
                     .ThenBy(r => r.Obj!.Surface, StringComparer.OrdinalIgnoreCase)
                     .Take(8))
        {
            AddEnd(rec.Obj);
        }
        return new SetResult(members);

        // Adds an entity once by key; null ends are ignored.
        void AddEnd(GrammarTriples.EntityRef? end)
        {
            if (end is null)
                return;
            var key = end.Key();
            if (seen.Add(key))
                members.Add(new Member(key, end.Surface));
        }
    }

    /// <summary>
    /// Ranking weight: session-private facts get 1,000,000, each source adds 1000 and provenance
    /// reliability is added. Example: 3 sources and reliability 70 give 3070.
    /// </summary>
    private static int ObjectListScore(PlanEvaluator.Context ctx, GrammarTriples.Record rec)
    {
        var sources = 0;
        var strengths = ctx.Strengths;
        if (strengths is not null)
            sources = strengths.Sources(GrammarTriples.FactEdgeKey.Of(ctx.Language, rec));
        var reliability = rec.Provenance is null ? 0 : rec.Provenance.Kind.Reliability();
        return (Substrate.FactPrecedence.IsSessionPrivate(rec.Provenance) ? 1_000_000 : 0)
               + sources * 1000 + reliability;
    }

    /// <summary>
    /// Compares head words: equal heads return false, since a value cannot be its own category.
    /// Otherwise a stated IsA or Attr edge in either direction, or a distributional kind-of test
    /// when the windowed store exists, places the value in the category.
    /// </summary>
    private static bool ValueInCategory(PlanEvaluator.Context ctx, string value, string category)
    {
        var valueWords = ContentWords(ctx.Language, value);
        var categoryWords = ContentWords(ctx.Language, category);
        if (valueWords.Count == 0 || categoryWords.Count == 0)
            return false;
        var valueHead = valueWords[^1];
        var categoryHead = categoryWords[^1];
        if (string.Equals(valueHead, categoryHead, StringComparison.Ordinal))
            return false;
        if (HasCategoryEdge(ctx, valueHead, categoryHead))
            return true;
        if (HasCategoryEdge(ctx, categoryHead, valueHead))
            return true;
        var windowed = ctx.Windowed;
        return windowed is not null
               && TaxonomyInducer.IsDistributionalKindOf(
                   new TaxonomyInducer.Context(windowed, ctx.GrammarTriples, ctx.Vocab, ctx.Language),
                   valueHead, categoryHead);
    }

    /// <summary>
    /// True when any IsA or Attr fact about the subject has an object whose head is objHead; this
    /// check applies no admission filter.
    /// </summary>
    private static bool HasCategoryEdge(PlanEvaluator.Context ctx, string subject, string objHead)
    {
        foreach (var rec in SubjectRecords(ctx, subject))
        {
            if (rec.Relation is not (TripleRelation.IsA or TripleRelation.Attr) || rec.Obj is null)
                continue;
            var objWords = ContentWords(ctx.Language, rec.Obj.Surface);
            if (objWords.Count > 0 && string.Equals(objWords[^1], objHead, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Without an article store the records are returned unchanged. Competing senses of the anchor
    /// are removed first; for single-word anchors, records from an article whose subject is a sense
    /// of the anchor are kept only when the article's slug matches the anchor. Records with no
    /// article or no source are kept.
    /// </summary>
    private static List<GrammarTriples.Record> SenseCoherentWithAnchor(
        PlanEvaluator.Context ctx,
        List<GrammarTriples.Record> records,
        string anchor)
    {
        if (records.Count == 0 || ctx.Articles is not { } articles)
            return records;
        var anchorLower = anchor.ToLowerInvariant();
        var compounds = ctx.Compounds ?? new CompoundStore();
        var coherent = ReasonerKeys.ExcludeCompetingSenses(records, anchorLower, compounds, articles);
        if (anchorLower.Contains(' '))
            return coherent;
        // The resolver is built with a fresh entity store and n-gram oracle, so slug matching
        // relies on the vocabulary, compounds, articles and language.
        var resolver = new ArticleResolver.Context(ctx.Vocab, compounds, new EntityStore(), articles,
            new NgramOracle(), ctx.Language, null);
        return coherent.Where(r =>
        {
            var article = articles.Get(r.ArticleId);
            if (article is null || article.Source.Length == 0)
                return true;
            if (!ArticleSubjectIsSenseOf(article.Subject, anchorLower, compounds, ctx.Vocab))
                return true;
            return ArticleResolver.ArticleSlugMatchesSubject(resolver, article.Source, anchorLower);
        }).ToList();
    }

    /// <summary>
    /// For a compound subject, its display must equal the anchor or contain it as a whole word at
    /// the start, end or middle; otherwise the subject's surface id must equal the anchor's
    /// vocabulary id.
    /// </summary>
    private static bool ArticleSubjectIsSenseOf(
        TokenId subject,
        string anchorLower,
        CompoundStore compounds,
        Vocab.Vocab vocab)
    {
        var compound = compounds.Get(subject.SurfaceId);
        if (compound is not null)
        {
            var display = compound.Display.ToLowerInvariant();
            return display == anchorLower
                   || display.StartsWith(anchorLower + " ", StringComparison.Ordinal)
                   || display.EndsWith(" " + anchorLower, StringComparison.Ordinal)
                   || display.Contains(" " + anchorLower + " ", StringComparison.Ordinal);
        }
        return vocab.TryGetId(anchorLower, out var id) && subject.SurfaceId == id;
    }

    private static List<GrammarTriples.Record> PlausibleAgents(
        PlanEvaluator.Context ctx,
        List<GrammarTriples.Record> winners) =>
        ReasonerKeys.PreferReferentialAgents(winners, ctx.Vocab, ctx.Language, ctx.Compounds);

    /// <summary>
    /// Returns the candidate verbs that count as the selector: exact or same-lemma matches first;
    /// if none, verbs with similar argument profiles in this grammar store; then in the broad verb
    /// evidence; then the language's synonym bank. Each stage is used only when the earlier ones
    /// found nothing.
    /// </summary>
    private static HashSet<string> AcceptableVerbs(
        PlanEvaluator.Context ctx,
        string selector,
        IEnumerable<string> candidateVerbs)
    {
        var wanted = selector.ToLowerInvariant();
        var wantedLemma = ctx.Language.LemmatizeVerb(wanted, w => ctx.Vocab.TryGetId(w, out _)) ?? wanted;
        var cands = candidateVerbs
            .Select(v => v.ToLowerInvariant())
            .Where(v => v.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        var exact = new HashSet<string>(StringComparer.Ordinal);
        foreach (var v in cands)
        {
            var vl = ctx.Language.LemmatizeVerb(v, w => ctx.Vocab.TryGetId(w, out _)) ?? v;
            if (v == wanted || string.Equals(vl, wantedLemma, StringComparison.Ordinal))
                exact.Add(v);
        }
        if (exact.Count > 0)
            return exact;
        // Profiles are built only for the selector forms and candidates, limiting the work to the
        // verbs being compared.
        var probeSet = new List<string>(cands.Count + 2) { wanted, wantedLemma };
        probeSet.AddRange(cands);
        var grammarWide = SynonymsByProfile(
            VerbProfiles.BuildByVerbFor(ctx.GrammarTriples, probeSet, r => RecordAdmissible(ctx, r)),
            wanted, wantedLemma, cands);
        if (grammarWide.Count > 0)
            return grammarWide;
        var broadWide = ctx.BroadVerbs is null
            ? grammarWide
            : SynonymsByProfile(ctx.BroadVerbs.ByVerb, wanted, wantedLemma, cands);
        if (broadWide.Count > 0)
            return broadWide;
        return SynonymsByLanguageBank(ctx.Language, wanted, wantedLemma, cands);
    }

    /// <summary>
    /// Accepts a candidate when it or its lemma is a listed synonym of the selector, or when the
    /// selector appears among the synonyms of the candidate's lemma or of the candidate itself. The
    /// lemmatizer here is told every word is known.
    /// </summary>
    private static HashSet<string> SynonymsByLanguageBank(
        ILanguage lang,
        string wanted,
        string wantedLemma,
        List<string> cands)
    {
        var accepted = new HashSet<string>(StringComparer.Ordinal);
        var wantedForms = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { wanted, wantedLemma };
        foreach (var form in new[] { wanted, wantedLemma })
        {
            foreach (var syn in lang.RelationSynonyms(form))
                wantedForms.Add(syn);
        }
        foreach (var v in cands)
        {
            var lemma = lang.LemmatizeVerb(v, _ => true) ?? v;
            if (wantedForms.Contains(v) || wantedForms.Contains(lemma))
            {
                accepted.Add(v);
                continue;
            }
            foreach (var form in lang.RelationSynonyms(lemma))
            {
                if (string.Equals(form, wanted, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(form, wantedLemma, StringComparison.OrdinalIgnoreCase))
                {
                    accepted.Add(v);
                    break;
                }
            }
            if (accepted.Contains(v))
                continue;
            foreach (var form in lang.RelationSynonyms(v))
            {
                if (string.Equals(form, wanted, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(form, wantedLemma, StringComparison.OrdinalIgnoreCase))
                {
                    accepted.Add(v);
                    break;
                }
            }
        }
        return accepted;
    }

    /// <summary>
    /// Scores each candidate by Jaccard overlap between its context set and the selector's combined
    /// context. Example: selector {a, b, c, d}, candidate {b, c, e}: shared 2, union 5, affinity
    /// 0.4. Candidates are then kept against the floors described at the constants.
    /// </summary>
    private static HashSet<string> SynonymsByProfile(
        IReadOnlyDictionary<string, HashSet<string>> profiles,
        string wanted,
        string wantedLemma,
        List<string> cands)
    {
        var accepted = new HashSet<string>(StringComparer.Ordinal);
        var wantedContext = new HashSet<string>(StringComparer.Ordinal);
        if (profiles.TryGetValue(wanted, out var w1))
            wantedContext.UnionWith(w1);
        if (profiles.TryGetValue(wantedLemma, out var w2))
            wantedContext.UnionWith(w2);
        if (wantedContext.Count == 0)
            return accepted;
        var scored = new List<(string Verb, double Affinity)>();
        foreach (var v in cands)
        {
            if (!profiles.TryGetValue(v, out var cc) || cc.Count == 0)
                continue;
            var shared = cc.Count(wantedContext.Contains);
            var union = wantedContext.Count + cc.Count - shared;
            var affinity = union == 0 ? 0.0 : shared / (double)union;
            if (affinity > 0)
                scored.Add((v, affinity));
        }
        if (scored.Count == 0)
            return accepted;
        var best = scored.Max(x => x.Affinity);
        if (best < VerbSynonymAbsFloor)
            return accepted;
        var floor = Math.Max(VerbSynonymAbsFloor, VerbSynonymRelFloor * best);
        foreach (var (v, aff) in scored)
        {
            if (aff >= floor)
                accepted.Add(v);
        }
        return accepted;
    }

    /// <summary>
    /// A modifier token carries the cue when it equals it case-insensitively, or when both are
    /// birth-event cues or both are death-event cues.
    /// </summary>
    private static bool ModifierCarriesCue(ILanguage lang, GrammarTriples.Record rec, string cue)
    {
        foreach (var tok in rec.ModifiersJoined.Split(PoolSeparators, StringSplitOptions.RemoveEmptyEntries))
        {
            if (string.Equals(tok, cue, StringComparison.OrdinalIgnoreCase))
                return true;
            if ((lang.IsBirthEventCue(tok) && lang.IsBirthEventCue(cue))
                || (lang.IsDeathEventCue(tok) && lang.IsDeathEventCue(cue)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Lazily yields the lowercased anchor, then its last word when the anchor has more than one
    /// word.
    /// </summary>
    private static IEnumerable<string> AnchorSurfaces(PlanEvaluator.Context ctx, string anchor)
    {
        var lower = anchor.ToLowerInvariant();
        yield return lower;
        var head = lower.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (head.Length > 1)
            yield return head[^1];
    }

    /// <summary>
    /// True when the shorter of the two content-word lists has at least two words and all of them
    /// appear in the longer, so single-word overlaps never count.
    /// </summary>
    private static bool ObjectContentIncluded(ILanguage lang, List<string> anchorContent, string objectSurface)
    {
        var objectContent = ContentWords(lang, objectSurface);
        if (objectContent.Count == 0 || anchorContent.Count == 0)
            return false;
        var (longer, shorter) = objectContent.Count > anchorContent.Count
            ? (objectContent, anchorContent)
            : (anchorContent, objectContent);
        if (shorter.Count < 2)
            return false;
        var longerSet = longer.ToHashSet(StringComparer.Ordinal);
        return shorter.All(longerSet.Contains);
    }

    /// <summary>
    /// Evaluates each part independently and keeps the ones that produced a result; null only when
    /// every part failed.
    /// </summary>
    private static ConjoinResult? EvaluateConjoin(PlanEvaluator.Context ctx, ConjoinPlan plan)
    {
        var parts = new List<ConjoinPart>();
        foreach (var part in plan.Parts)
        {
            var result = Evaluate(ctx, part);
            if (result is not null)
                parts.Add(new ConjoinPart(part, result));
        }
        return parts.Count > 0 ? new ConjoinResult(parts) : null;
    }

    internal static string RenderFact(ILanguage lang, GrammarTriples.Record rec)
    {
        // An empty verb is rendered as the present form of "be"; the verb agrees with the subject.
        var plural = lang.TakesPluralAgreement(rec.Subj.Surface);
        // Plural subjects keep the stored verb, singular ones get the third-person present form;
        // for example "cats eat fish" but "cat eats fish".
        var verb = rec.Verb.Length == 0
            ? lang.CopulaFor(past: false, plural: plural)
            : plural ? rec.Verb : lang.PresentTenseThirdPerson(rec.Verb);
        return rec.Obj is not null
            ? $"{rec.Subj.Surface} {verb} {rec.Obj.Surface}"
            : rec.Subj.Surface + " " + verb;
    }

    /// <summary>
    /// Up to four forms: the lowercased noun, its singular, and the plurals of both; duplicates
    /// collapse in the set.
    /// </summary>
    private static HashSet<string> SurfaceVariants(PlanEvaluator.Context ctx, string noun)
    {
        var forms = new HashSet<string>(StringComparer.Ordinal);
        var surface = noun.ToLowerInvariant();
        var singular = ctx.Language.SingularizeNoun(surface, w => ctx.Vocab.TryGetId(w, out _));
        forms.Add(surface);
        forms.Add(singular);
        forms.Add(ctx.Language.PluralizeNoun(surface));
        forms.Add(ctx.Language.PluralizeNoun(singular));
        return forms;
    }

    /// <summary>
    /// Accepts one to three words, at most 40 characters and no comma, so clause-like objects are
    /// not used as kind labels.
    /// </summary>
    private static bool IsCompactKindSurface(string surface)
    {
        if (string.IsNullOrWhiteSpace(surface))
            return false;
        if (surface.Length > 40)
            return false;
        if (surface.Contains(',', StringComparison.Ordinal))
            return false;
        // A null separator array splits on whitespace, so tabs and repeated spaces also separate
        // words.
        var wordCount = surface.Split(default(char[])!, StringSplitOptions.RemoveEmptyEntries).Length;
        return wordCount >= 1 && wordCount <= 3;
    }
}
