using System.Linq;

namespace AlnoVio.Execution;

/// <summary>
/// The plan tree plus its correlated subplans.
/// </summary>
public sealed record ExecutedPlan(
    QueryOperator Root,
    System.Collections.Generic.IReadOnlyList<QueryOperator> Subqueries)
{
    /// <summary>The plan tree followed by every correlated subplan's tree.</summary>
    public IEnumerable<QueryOperator> All()
    {
        // Pre-order: each operator comes before its inputs, and the main tree comes before the
        // subplans. Nothing is de-duplicated, so an operator reachable twice is yielded twice.
        foreach (var op in Walk(Root)) yield return op;
        foreach (var sub in Subqueries)
            foreach (var op in Walk(sub)) yield return op;
    }

    /// <summary>
    /// Every operator in the plan tree and every subplan that is an instance of
    /// <typeparamref name="T"/>.
    /// </summary>
    public IEnumerable<T> OfType<T>() where T : QueryOperator => All().OfType<T>();

    /// <summary>
    /// Lazy recursion; its nesting depth equals the tree's depth.
    /// </summary>
    private static IEnumerable<QueryOperator> Walk(QueryOperator root)
    {
        yield return root;
        foreach (var input in root.Inputs)
            foreach (var op in Walk(input)) yield return op;
    }
}
