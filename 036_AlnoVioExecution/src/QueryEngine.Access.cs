using AlnoVio.Heap;
using AlnoVio.Indexing;
using AlnoVio.Primitives;
using AlnoVio.Security;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Catalog;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace AlnoVio.Execution;

public sealed partial class QueryEngine
{
	/// <summary>
	/// An index access for a one-table WHERE: an equality seek on the index whose leading paths
	/// the WHERE fixes furthest, else a range seek on an index led by a compared path. Null keeps
	/// the scan. The WHERE still runs above the access (less what the seek guarantees), so the
	/// access only has to find a superset of the rows.
	/// </summary>
	QueryOperator? TrySeek(
		BoundSelect select, QueryOperator plan, ElvitiaTransaction transaction,
		ExpressionEvaluator evaluator, AccessToken? token, PlanDiagnostics? diagnostics)
	{
		if (plan is not HeapScanOperator scan || select.Sources.Count != 1 || select.Where is null)
		{
			return null;
		}

		CatalogTable table = scan.Table;
		IReadOnlyList<TableIndex> seekable = IndexesOf(table).Seekable;
		if (seekable.Count == 0)
		{
			return null;
		}

		// Only conjuncts over this source's own columns; an outer column shares path ids.
		int sourceIndex = select.Sources[0].Index;
		var equalities = new Dictionary<PathId, (ElvitiaValue Value, BoundExpression Side)>();
		var ranges = new List<(PathId Path, ElvitiaValue Value, BinaryOperator Comparison, BoundExpression Side)>();
		foreach (BoundExpression conjunct in Optimization.EquijoinKeys.Conjuncts(select.Where))
		{
			if (BoundTree.DescendantsAndSelf(conjunct).OfType<BoundColumn>()
				.Any(column => column.SourceIndex != sourceIndex))
			{
				continue;
			}
			foreach (var (path, value, side) in EqualityTerms(conjunct, table, evaluator))
			{
				equalities.TryAdd(path, (value, side));
			}
			ranges.AddRange(RangeTerms(conjunct, table, evaluator));
		}

		// The index whose leading paths are fixed furthest; a unique one wins a tie.
		PathIndex? best = null;
		int bestLength = 0;
		foreach (var (_, index) in seekable)
		{
			int length = 0;
			while (length < index.Paths.Count && equalities.ContainsKey(index.Paths[length]))
			{
				length++;
			}
			if (length > bestLength || (length == bestLength && length > 0 && index.IsUnique && best is { IsUnique: false }))
			{
				best = index;
				bestLength = length;
			}
		}

		HeapFile heap = _heaps(table);
		if (best is not null)
		{
			var key = new ElvitiaValue[bestLength];
			var keyExpressions = new BoundExpression[bestLength];
			for (int i = 0; i < bestLength; i++)
			{
				(key[i], keyExpressions[i]) = equalities[best.Paths[i]];
			}
			return new IndexSeekOperator(heap, table, best, key, keyExpressions, evaluator, transaction,
				_transactions.CommitLog, token ?? AccessToken.None, scan.MaterialisesDocument, scan.ColumnMask);
		}

		foreach (var (definition, index) in seekable)
		{
			if (index.Paths.Count == 0)
			{
				continue;
			}
			PathId leading = index.Paths[0];
			ElvitiaValue? low = null, high = null;
			BoundExpression? lowSide = null, highSide = null;
			bool lowInclusive = false, highInclusive = false;
			foreach (var (path, value, comparison, side) in ranges)
			{
				if (path != leading)
				{
					continue;
				}
				if (comparison is BinaryOperator.Greater or BinaryOperator.GreaterOrEqual && low is null)
				{
					(low, lowSide, lowInclusive) = (value, side, comparison == BinaryOperator.GreaterOrEqual);
				}
				else if (comparison is BinaryOperator.Less or BinaryOperator.LessOrEqual && high is null)
				{
					(high, highSide, highInclusive) = (value, side, comparison == BinaryOperator.LessOrEqual);
				}
			}
			if (low is not null || high is not null)
			{
				return new IndexRangeSeekOperator(heap, table, index, low, lowInclusive, high, highInclusive,
					lowSide, highSide, evaluator, transaction, _transactions.CommitLog, token ?? AccessToken.None,
					materialiseDocument: scan.MaterialisesDocument, columnMask: scan.ColumnMask);
			}
			diagnostics?.Reject($"index '{definition.Name}' on {table.QualifiedName}: the WHERE fixes none of its leading paths");
		}
		return null;
	}

	/// <summary>
	/// A walk of an index in the order a LIMITed query's one ORDER BY key asks for, so the sort
	/// above it falls away. Only a bare scan of one table, sorted by a NOT NULL column that leads
	/// an index, qualifies. Null keeps the scan and the sort.
	/// </summary>
	QueryOperator? TryOrderedScan(
		BoundSelect select, QueryOperator plan, IReadOnlyList<BoundSortKey>? orderBy, bool limited,
		ElvitiaTransaction transaction, AccessToken? token, ExpressionEvaluator evaluator,
		PlanDiagnostics? diagnostics)
	{
		if (!limited || orderBy is not [var key] || plan is not HeapScanOperator scan ||
			select.Sources.Count != 1)
		{
			return null;
		}

		BoundExpression? value = key.Value ??
			(key.OutputOrdinal >= 0 && key.OutputOrdinal < select.Outputs.Count ? select.Outputs[key.OutputOrdinal].Value : null);
		if (value is not BoundColumn { Column: var column } sorted ||
			sorted.SourceIndex != select.Sources[0].Index || column.Type.IsNullable ||
			ReferenceEquals(column, scan.Table.DocumentColumn))
		{
			return null;
		}

		foreach (var (_, index) in IndexesOf(scan.Table).Seekable)
		{
			if (index.Paths.Count == 0 || index.Paths[0] != column.Path)
			{
				continue;
			}
			bool descendingIndex = index.Directions is { Count: > 0 } directions &&
				directions[0] == AlnoVio.Indexing.SortDirection.Descending;
			return new IndexRangeSeekOperator(_heaps(scan.Table), scan.Table, index, null, false, null, false,
				null, null, evaluator, transaction, _transactions.CommitLog, token ?? AccessToken.None,
				reversed: key.Descending != descendingIndex, materialiseDocument: scan.MaterialisesDocument,
				columnMask: scan.ColumnMask);
		}
		diagnostics?.Reject($"ordered scan of {scan.Table.QualifiedName}: no index leads with {column.Name}");
		return null;
	}

	/// <summary>An ascending one-path index on <paramref name="path"/>, whose runs count a GROUP BY of it; null when none.</summary>
	PathIndex? TryIndexForGroupColumn(CatalogTable table, PathId path)
	{
		foreach (var (_, index) in IndexesOf(table).Seekable)
		{
			if (index.Paths is [var only] && only == path &&
				(index.Directions is null || index.Directions[0] != AlnoVio.Indexing.SortDirection.Descending))
			{
				return index;
			}
		}
		return null;
	}

	/// <summary>
	/// Plans every subquery the select's expressions hold, into <see cref="ExpressionEvaluator.Subqueries"/>.
	/// Each is planned against a frame that begins at <paramref name="baseOffset"/>, after the rows it
	/// may correlate with; its own nested subqueries are planned as it is.
	/// </summary>
	void PlanSubqueries(
		BoundSelect select, ElvitiaTransaction transaction, ExpressionEvaluator evaluator,
		AccessToken? token, int baseOffset, IReadOnlyList<BoundSortKey>? orderBy)
	{
		foreach (BoundExpression expression in Expressions(select, orderBy ?? []))
		{
			foreach (BoundSubquery subquery in BoundTree.DescendantsAndSelf(expression).OfType<BoundSubquery>())
			{
				if (!evaluator.Subqueries.ContainsKey(subquery))
				{
					evaluator.Subqueries[subquery] = PlanQuery(
						subquery.Query, null, transaction, evaluator, token, baseOffset);
				}
			}
		}
	}
}
