using AlnoVio.Execution.Optimization;
using AlnoVio.Primitives;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Types;

namespace AlnoVio.Execution;

public sealed partial class QueryEngine
{
    /// <summary>Everything the planner derives for one parsed statement: the bound tree as written and
    /// the optimized tree that runs, the EXPLAIN flag, and the schema version both reflect.</summary>
    private readonly partial record struct CachedPlan;

    /// <summary>A path together with the SQL type it is sought as.</summary>
    private readonly record struct SeekTarget(PathId Path, SqlType Type);

    /// <summary>How control leaves a statement in a multi-statement table-valued function body.</summary>
    private enum TvfFlow
    {
        Fallthrough,
        Returned,
        Break,
        Continue,
    }
}

/// <summary>Whether a cached plan may still be reused: the schema version it was built at and every
/// source it read must be unchanged.</summary>
internal sealed class PlanValidity(long schemaVersion, PlanSource[] sources)
{
    /// <summary>
    /// Returns false at the first mismatch, and true only when the schema version matches and every
    /// source reports unchanged.
    /// </summary>
    public bool StillHolds(QueryEngine engine)
    {
        // Any schema change invalidates the plan whatever its sources say, and this check costs
        // nothing per source.
        if (engine.SchemaVersionNow != schemaVersion) return false;
        // With an empty source array, the schema version alone decides.
        foreach (var source in sources)
            if (!engine.SourceUnchanged(source)) return false;
        return true;
    }
}

/// <summary>One plan source a cached plan read: its table, the append count it read against, whether
/// it was chosen answer-only, and its coverage horizon at plan time.</summary>
internal readonly record struct PlanSource(CatalogTable Table, long Appended, bool Answerable, ulong CoverageHorizon);

/// <summary>A rented plan with its validity — the pair a running branch keeps together until it
/// returns the plan.</summary>
internal sealed class RentedPlan(QueryOperator plan, ExpressionEvaluator evaluator, PlanValidity validity)
{
    /// <summary>
    /// This is 0 while free and 1 while lent. Only the compare-exchange in TryRent moves it from 0
    /// to 1, so two threads can never both rent.
    /// </summary>
    private int _taken;

    /// <summary>The cached column pipeline.</summary>
    public QueryOperator Plan { get; } = plan;

    /// <summary>The plan's own scratch evaluator.</summary>
    public ExpressionEvaluator Evaluator { get; } = evaluator;

    /// <summary>The plan's validity.</summary>
    public PlanValidity Validity { get; } = validity;

    /// <summary>Takes the plan on the caller's thread — an interlocked exchange on a flag.
    /// Returns false when another thread holds it.</summary>
    public bool TryRent() => Interlocked.CompareExchange(ref _taken, 1, 0) == 0;

    /// <summary>Returns the plan with a volatile store, so the next rent can take it.</summary>
    public void Return() => Volatile.Write(ref _taken, 0);
}

internal sealed record PlacementMemo(
    bool Optimized,
    PredicatePushdown.Result Pushdown,
    JoinConditionPlacement.Result Placement);
