using Brabevex.Engine.Compare;

namespace Brabevex.Engine.Reason.Understanding;

/// <summary>
/// Membership in a <em>category</em>: resolves each side through ALL its candidate keys
/// (<see cref="ReasonerKeys.CandidateKeys"/>) and tests every pair against the grammar
/// triples, so an item reached under a different key than the category still connects.
/// </summary>
public static class KindMembership
{
    /// <summary>
    /// Resolves whether <paramref name="item"/> is <em>a</em> <paramref name="category"/>.
    /// </summary>
    /// <returns>
    /// <c>true</c> when some candidate key of the item is a kind of some candidate key of the
    /// category; <c>false</c> when it is explicitly not one, or when the item is already an
    /// established kind of something else; <c>null</c> when the base says nothing either way.
    /// </returns>
    public static bool? Resolve(Pipeline.KindOfStage.Context ctx, string item, string category)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentException.ThrowIfNullOrEmpty(item);
        ArgumentException.ThrowIfNullOrEmpty(category);
        var items = ReasonerKeys.CandidateKeys(
            item, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.NgramOracle);
        var cats = ReasonerKeys.CandidateKeys(
            category, ctx.Vocab, ctx.Compounds, ctx.Entities, ctx.Articles, ctx.NgramOracle);
        // A positive kind-of link between any pair of keys wins over any explicit NOT-a link, so
        // the order of these loops matters.
        foreach (var i in items)
            foreach (var c in cats)
                if (GrammarReasoner.IsKindOf(ctx.GrammarTriples, ctx.Vocab, i, c) is not null)
                    return true;
        // An explicit NOT-a is checked only after every kind-of pair failed.
        foreach (var i in items)
            foreach (var c in cats)
                if (GrammarReasoner.ExplicitlyNotA(ctx.GrammarTriples, i, c) is not null)
                    return false;
        // An item with an established kind-of chain that did not reach the category is not
        // a member: "is a mammal a carrot" must stay NOT-a.
        foreach (var i in items)
        {
            // Any ancestor with a positive second value means the item already has a kind-of
            // chain. Since that chain missed the category, the item is treated as not a member
            // rather than unknown.
            var metBar = GrammarReasoner.Ancestors(ctx.GrammarTriples, ctx.Vocab, i)
                                        .Any(a => a.Item2 > 0);
            if (metBar) return false;
        }

        // Null means the base states nothing either way, which lets CountStage research the item.
        return null;
    }
}
