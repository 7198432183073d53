namespace Brabevex.Engine.Reason.Understanding;

/// <summary>
/// The deterministic total over a counting set. <see cref="Total"/> is the exact sum of the
/// counts of the members the membership test admitted; <see cref="Unknown"/> lists the members
/// the test could not decide -- the answer carries what it could not add up.
/// </summary>
/// <remarks>Produced by <see cref="CountingAggregator.Aggregate"/>.</remarks>
/// <param name="Total">The sum of admitted members' counts; 0 when nothing was admitted.</param>
/// <param name="Counted">The admitted nouns, in input order -- the total's addends.</param>
/// <param name="Unknown">Nouns the test could not decide, in input order.</param>
public sealed record CountResult(double Total, IReadOnlyList<string> Counted, IReadOnlyList<string> Unknown);

/// <summary>
/// The deterministic count-sum over a counting set: given the matched queue items and a
/// membership test, sum each admitted item's <see cref="QItem.Count"/> exactly. Owns no
/// domain vocabulary -- the admission is whatever <paramref name="membership"/> decides.
/// </summary>
public static class CountingAggregator
{
    /// <summary>
    /// Partition and sum <paramref name="items"/>: an item whose membership verdict is
    /// <c>true</c> joins <see cref="CountResult.Counted"/> and adds to <see cref="CountResult.Total"/>;
    /// <c>false</c> leaves it out; <c>null</c> lands it in <see cref="CountResult.Unknown"/>.
    /// An item with no count is skipped entirely and never reaches the membership test.
    /// Order is the input order.
    /// </summary>
    public static CountResult Aggregate(IReadOnlyList<QItem> items, Func<string, bool?> membership)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(membership);

        double total = 0;
        var counted = new List<string>();
        var unknown = new List<string>();
        foreach (var item in items)
        {
            // An item with no count is dropped before membership is asked, so it appears in
            // neither Counted nor Unknown.
            if (item.Count is not { } n) continue;
            var verdict = membership(item.Noun);
            // A false verdict falls through both branches and is silently left out; only true adds
            // to Total.
            if (verdict is true) { total += n; counted.Add(item.Noun); }
            else if (verdict is null) unknown.Add(item.Noun);
        }
        // Duplicate nouns are kept as separate entries, so Counted can list the same noun twice
        // with both counts summed.
        return new CountResult(total, counted, unknown);
    }
}
