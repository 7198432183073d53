using System;
using System.Collections.Generic;
using System.Linq;
using Brabevex.Engine.Reason.Understanding;

namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>The typed discourse markers of a clause. Named markers only — "appears when true,
/// absent when false". A <c>struct</c> so <see cref="QTypeFeatures"/> can carry it as a
/// VALUE.</summary>
public readonly record struct DiscourseFlags(bool Define = false, bool Compare = false,
                                             bool How = false, bool Why = false, bool Plan = false)
{
    /// <summary>The "no discourse marker" flags — a plain clause.</summary>
    public static DiscourseFlags None => default;

    /// <summary>Field-wise union — OR every marker of <paramref name="other"/> in.</summary>
    public DiscourseFlags Union(DiscourseFlags other)
        => new(Define || other.Define, Compare || other.Compare,
               How || other.How, Why || other.Why, Plan || other.Plan);

    /// <summary>Compact letter form, <c>-</c> per absent marker — display and signature
    /// only.</summary>
    public string Tag => $"{(Define ? 'D' : '-')}{(Compare ? 'C' : '-')}{(How ? 'H' : '-')}"
                       + $"{(Why ? 'W' : '-')}{(Plan ? 'P' : '-')}";
}

/// <summary>Pure extraction of the <see cref="QTypeFeatures"/> profile from a
/// <see cref="QueryPlan"/>, a <see cref="QuestionFrame"/> (discourse), and need-kinds — the
/// single contract the classifier uses to put every q-type on one canonical,
/// signature-joinable surface.</summary>
public static class QTypeFeatureExtractor
{
    /// <summary>Extract a clause's profile: the plan's operators, the discourse flags derived
    /// from the plan and the frame (with <paramref name="discourseCues"/> unioned in), and the
    /// need-kinds — the explicit ones if given, else the plan's or the flags'.</summary>
    public static QTypeFeatures Extract(QueryPlan? plan, QuestionFrame? frame = null,
        IReadOnlyList<string>? needKinds = null, DiscourseFlags discourseCues = default)
    {
        // Sorted operator multiset; discourse flags from the plan shape and the frame, the
        // caller's cues unioned in; need-kinds resolved against those flags.
        var operators = CollectOperators(plan);
        // Union only adds markers and never clears one the plan or frame derived.
        var discourse = DeriveDiscourse(plan, frame).Union(discourseCues);
        // The need-kinds are resolved after the union, so caller cues affect the need-kinds that
        // are derived when there is no plan.
        var kinds = ResolveNeedKinds(plan, needKinds, discourse);
        return new QTypeFeatures(operators, kinds, discourse);
    }

    /// <summary>Extract a clause's profile FROM its <see cref="QueryPlan"/> ALONE — no frame,
    /// no explicit need-kinds, no extra discourse cues.</summary>
    public static QTypeFeatures FromPlan(QueryPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return Extract(plan);
    }

    private static IReadOnlyList<string> CollectOperators(QueryPlan? plan)
    {
        if (plan is null) return Array.Empty<string>();
        var bag = new List<string>();
        CollectPlanOps(plan, bag);
        // The multiset is sorted ordinally so that the same plan tree always gives the same list,
        // whatever the order in which its children were walked.
        bag.Sort(StringComparer.Ordinal);
        return bag;
    }

    /// <summary>
    /// Plan types not listed here add nothing, so their clause can end up with no operators.
    /// </summary>
    private static void CollectPlanOps(QueryPlan plan, List<string> bag)
    {
        switch (plan)
        {
            case NamePlan n:
                bag.Add("name");
                CollectSetOps(n.Set, bag);
                break;
            case DescribePlan:
                bag.Add("describe");
                break;
            case CountPlan c:
                bag.Add("count");
                CollectSetOps(c.Set, bag);
                break;
            case ExtremePlan e:
                bag.Add("extreme");
                CollectSetOps(e.Set, bag);
                break;
            case NearestPlan nr:
                bag.Add("nearest");
                CollectSetOps(nr.Set, bag);
                break;
            case HoldsPlan:
                bag.Add("holds");
                break;
            case ModalHoldsPlan:
                bag.Add("modal-holds");
                break;
            case FuzzyHoldsPlan:
                bag.Add("fuzzy-holds");
                break;
            case DifferencePlan:
                bag.Add("difference");
                break;
            case ComparePlan:
                bag.Add("compare");
                break;
            case ProjectPlan:
                bag.Add("project");
                break;
            case ArithmeticPlan ap:
                bag.Add("arithmetic");
                CollectPlanOps(ap.Left, bag);
                // Operands are walked recursively, so a count inside an arithmetic plan
                // contributes both marks. Example: [arithmetic, count, count].
                CollectPlanOps(ap.Right, bag);
                break;
            case ConjoinPlan cj:
                bag.Add("conjoin");
                foreach (var p in cj.Parts) CollectPlanOps(p, bag);
                break;
        }
    }

    /// <summary>
    /// Only the set chain below a filter is walked; sets of other types add no mark.
    /// </summary>
    private static void CollectSetOps(SetExpr set, List<string> bag)
    {
        switch (set)
        {
            case OfTypeSet:
                bag.Add("of-type");
                break;
            case FilterSet fs:
                bag.Add("filter");
                CollectSetOps(fs.Source, bag);
                break;
        }
    }

    private static DiscourseFlags DeriveDiscourse(QueryPlan? plan, QuestionFrame? frame)
    {
        var compare = plan is ComparePlan or DifferencePlan;
        var define = plan is DescribePlan;
        // Only a passive-how projection counts as how. Other projections get the how flag only
        // from the frame.
        var how = plan is ProjectPlan { Via: ProjectVia.PassiveHow };
        // The shared empty frame is skipped by reference, so it never sets define or how.
        if (frame is not null && !ReferenceEquals(frame, QuestionFrame.Empty))
        {
            if (frame.Kind == QuestionKind.WhatIs) define = true;
            how = how || frame.Kind is QuestionKind.How or QuestionKind.HowMany or QuestionKind.HowLarge
                or QuestionKind.HowSmall or QuestionKind.HowTall
                || (frame.Kind is QuestionKind.HowMany && !string.IsNullOrEmpty(frame.Degree));
        }

        // Why and Plan are never derived here; they can come only from the caller's cues.
        return new DiscourseFlags(Define: define, Compare: compare, How: how);
    }

    private static IReadOnlyList<string> ResolveNeedKinds(QueryPlan? plan, IReadOnlyList<string>? needKinds,
        DiscourseFlags discourse)
    {
        // An explicit list that contains only blanks returns an empty list, not the derived kinds.
        if (needKinds is { Count: > 0 })
        {
            // Explicit need-kind claims replace the derived kinds; blanks are dropped.
            var provided = needKinds.Where(k => !string.IsNullOrEmpty(k)).ToList();
            provided.Sort(StringComparer.Ordinal);
            return provided;
        }

        var kinds = new List<string>();
        if (plan is not null) CollectNeedKinds(plan, kinds);
        // Kinds are derived from the flags only when there is no plan; with a plan, the flags
        // never add need-kinds.
        if (plan is null)
        {
            if (discourse.Define) kinds.Add("topic-facts");
            if (discourse.How) kinds.Add("procedural-steps");
            if (discourse.Plan) kinds.Add("plan-outline");
            if (discourse.Compare) kinds.Add("side-facts");
        }
        kinds.Sort(StringComparer.Ordinal);
        return kinds;
    }

    private static void CollectNeedKinds(QueryPlan plan, List<string> kinds)
    {
        switch (plan)
        {
            case NamePlan:
                kinds.Add("linked-member");
                break;
            case DescribePlan:
                kinds.Add("topic-facts");
                break;
            case CountPlan:
                kinds.Add("stated-count");
                break;
            case ExtremePlan:
                kinds.Add("stated-extreme");
                break;
            case NearestPlan:
                kinds.Add("stated-values");
                break;
            case HoldsPlan or ModalHoldsPlan or FuzzyHoldsPlan:
                kinds.Add("stated-claim");
                break;
            case DifferencePlan:
                kinds.Add("side-facts");
                break;
            case ComparePlan:
                kinds.Add("comparable-values");
                break;
            case ProjectPlan pr:
                kinds.Add("projection");
                // A passive-how projection yields both projection and procedural-steps, which lets
                // Coarsen route it to the how family.
                if (pr.Via == ProjectVia.PassiveHow) kinds.Add("procedural-steps");
                break;
            case ArithmeticPlan ap:
                // Duplicate kinds from the two operands are kept, so the list is a multiset.
                kinds.Add("scalar-operands");
                CollectNeedKinds(ap.Left, kinds);
                CollectNeedKinds(ap.Right, kinds);
                break;
            case ConjoinPlan cj:
                foreach (var p in cj.Parts) CollectNeedKinds(p, kinds);
                break;
        }
    }
}
