using AlnoVio.Execution.Optimization;
using AlnoVio.Heap;
using AlnoVio.Indexing;
using AlnoVio.Primitives;
using AlnoVio.Security;
using AlnoVio.Sql.Ast;
using AlnoVio.Sql.Binding;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Syntax;
using AlnoVio.Sql.Types;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>
/// Executes bound, security-checked commands.
///
/// <para>
/// Two execution paths exist on purpose. Non-query commands execute
/// immediately. Queries return a physical operator tree that is then
/// either buffered or streamed.
/// </para>
/// </summary>
public sealed partial class QueryEngine
{
	/// <summary>
	/// Opens the transaction that a FOR SYSTEM_TIME clause reads against, and
	/// notes the demand for reach before any of it is looked at. Null when
	/// nothing here reads as of another time.
	/// </summary>
	/// <remarks>
	/// The demand is stated before the history is read rather than after. Once
	/// it is, a durable refusal for missing reach is the next thing to happen,
	/// and what it says is that the reader is too slow; the slice came back
	/// first. The work during that window was never demanded, so durable was
	/// not just slow there but genuinely at risk.
	/// </remarks>
	ElvitiaTransaction? TimeTravel(BoundCommand command)
	{
		// Only a SELECT reads as of another time; every other command runs in the current
		// transaction.
		if (command is not BoundSelect select)
		{
			return null;
		}

		DateTimeOffset? instant = null;
		int live = 0;
		foreach (BoundSource source in select.Sources)
		{
			// Any source that is not a literal AS OF counts as live, including a BETWEEN, FROM TO
			// or CONTAINED IN source, so mixing one of those with an AS OF source is refused
			// below.
			if (source.Temporal is not { Kind: TemporalKind.AsOf, Start: LiteralExpression literal })
			{
				live++;
				continue;
			}

			DateTimeOffset written = InstantOf(literal);
			// The same instant named on several sources is accepted; only two different instants
			// are refused.
			if (instant is { } first && first != written)
			{
				throw new ElvitiaQueryException(
					"a statement reads as of one instant, and this one names two " +
					$"({first:O} and {written:O})");
			}
			instant = written;
		}

		if (instant is null)
		{
			return null;
		}
		if (live > 0)
		{
			throw new ElvitiaQueryException(
				"a statement reads as of one instant, and this one mixes a historical " +
				"source with a current one; give every source the same FOR SYSTEM_TIME " +
				"clause");
		}

		// The demand goes through an optional handler; with none attached, nothing checks reach
		// before the transaction opens.
		DemandReachable?.Invoke(instant.Value);
		return _transactions.BeginTimeTravel(instant.Value);
	}

	/// <summary>
	/// Reads a table as it stood partway through its life. A versioned table keeps every
	/// versionSlot in its own heap, so this is a fold rather than a search: which versions
	/// were committed at the instant is the table's own answer, and the version that bore
	/// each row then is the one this returns.
	/// </summary>
	HistoryScanOperator HistoryScan(
		CatalogTable table, TemporalClause clause,
		ElvitiaTransaction transaction, Security.AccessToken? token)
	{
		// Every kind not listed, AS OF included, maps to the AS OF slice. That slice leaves start
		// and end at zero and reads at the transaction's own instant.
		HistorySlice slice = clause.Kind switch
		{
			TemporalKind.Between => HistorySlice.Between,
			TemporalKind.FromTo => HistorySlice.FromTo,
			TemporalKind.ContainedIn => HistorySlice.ContainedIn,
			_ => HistorySlice.AsOf
		};

		long start = 0, end = 0;
		if (slice != HistorySlice.AsOf)
		{
			// Both ends must be literals here; the casts assume the bound clause already has that
			// shape.
			DateTimeOffset from = InstantOf((LiteralExpression)clause.Start!);
			DateTimeOffset to = InstantOf((LiteralExpression)clause.End!);
			if (to < from)
			{
				throw new ElvitiaQueryException(
					"a FOR SYSTEM_TIME window runs forwards, and this one ends before it starts " +
					$"({from:O} to {to:O})");
			}
			// The far end is as absolute as the near one: a range still refuses rather than
			// reads slices whose reach it could not check.
			DemandReachable?.Invoke(from);
			// Both ends are kept as UTC ticks, so instants written with different offsets compare
			// on one scale. 10:00+02:00 and 08:00Z give equal ticks.
			start = from.UtcTicks;
			end = to.UtcTicks;
		}

		return new HistoryScanOperator(
			_heaps(table), table, transaction, _transactions.CommitLog, token ?? AccessToken.None,
			slice, start, end);
	}

	internal static DateTimeOffset InstantOf(LiteralExpression literal)
	{
		ElvitiaValue value = literal.Value;
		if (value.TypeCode == ElvitiaTypeCode.DateTimeOffset)
		{
			return value.AsDateTimeOffset;
		}
		// Strings are parsed with the invariant culture and round-trip kind, so the same text
		// gives the same instant whatever the machine's culture is.
		if (value.TypeCode == ElvitiaTypeCode.Utf8 &&
			DateTimeOffset.TryParse(value.AsString, System.Globalization.CultureInfo.InvariantCulture,
				System.Globalization.DateTimeStyles.RoundtripKind, out DateTimeOffset parsed))
		{
			return parsed;
		}
		throw new ElvitiaQueryException($"'{value}' is not an instant; FOR SYSTEM_TIME AS OF takes a timestamp");
	}

	internal long SchemaVersionNow => _catalog.SchemaVersion;

	/// <summary>
	/// Whether a plan's picture of a table still holds. The heap's running count is
	/// the cheap test, and it is unconditional: a table that grew is no longer the one
	/// a zone was built over, which answers nothing about what is in it.
	/// </summary>
	internal bool SourceUnchanged(PlanSource source)
	{
		// A plan that read its count stays valid until the table grows by more than a quarter of
		// that count plus 64. With 1000 versions seen, up to 314 more are tolerated and the 315th
		// invalidates it. A negative count is what a write plan records, and it skips this test
		// entirely.
		if (source.Appended >= 0 &&
			_heaps(source.Table).VersionsAppended - source.Appended > source.Appended / 4 + 64)
		{
			return false;
		}

		TableIndexes now = IndexesOf(source.Table);
		// This is true exactly when answerability flipped: the plan had an answerable path and now
		// there is none, or it had none and now there is one.
		if ((now.Answerable is null) == source.Answerable)
		{
			return false;
		}
		// Already up to date, so this reads rather than builds.
		ulong horizon = now.Automatic?.CoverageHorizon(source.Table.Id)?.Value ?? 0;
		if (horizon != source.CoverageHorizon)
		{
			return false;
		}
		// A complete index says no row anywhere matches what a freshly answerable path
		// is now asking about, which is the promise the plan leaned on. One that is
		// still catching up will only say so once caught up, and rules nothing out
		// before that.
		if (source.Table.Policy.Mode == IndexingMode.Complete &&
			horizon != 0 &&
			horizon != LsmPathIndex.CompleteHorizon.Value &&
			_transactions.NextXid.Value > horizon)
		{
			// A Complete-mode index whose horizon is neither unset nor the complete marker, and
			// whose horizon trails the next xid, is still catching up, so the plan's reliance on
			// it cannot stand.
			return false;
		}
		return true;
	}

	PlanValidity ValidityFor(BoundStatement bound)
	{
		// A write plan picked its zone from the rows it saw at that moment, and
		// executes once. The statements an index is built to find rows for are
		// exactly the ones that do not repeat, so folding their churn into the
		// stamp costs nothing in reuse and keeps a count that trailed the plan's
		// start from reading as a database that never changed.
		bool write = bound.Command is BoundInsert or BoundUpdate or BoundDelete;
		var sources = new List<PlanSource>();
		foreach (RequiredPrivilege privilege in bound.RequiredPrivileges)
		{
			if (privilege.Object is not CatalogTable table)
			{
				continue;
			}
			HeapFile heap = _heaps(table);
			TableIndexes indexes = IndexesOf(table);
			ulong horizon = indexes.Automatic?.CoverageHorizon(table.Id)?.Value ?? 0;
			// Writes record -1 so that SourceUnchanged never compares their row count, only the
			// schema, answerability and horizon.
			sources.Add(new PlanSource(table, write ? -1 : heap.VersionsAppended,
				indexes.Answerable is not null, horizon));
		}
		return new PlanValidity(_catalog.SchemaVersion, sources.ToArray());
	}

	ExpressionEvaluator NewEvaluator()
	{
		var evaluator = new ExpressionEvaluator(_catalog.Paths) { Identities = Identities };
		FillParameters(evaluator);
		return evaluator;
	}

	/// <summary>
	/// Refills an evaluator's parameters. They are reapplied on every open
	/// rather than captured when the plan is built, because a plan is shared
	/// and a parameter value is not part of what makes two calls alike.
	/// </summary>
	void FillParameters(ExpressionEvaluator evaluator)
	{
		// This clears first so an evaluator reopened for another execution keeps no parameter from
		// the last one.
		evaluator.Parameters.Clear();
		// Scoped parameters, when present, replace the command's parameters outright rather than
		// merging with them.
		foreach (var (name, value) in _scopedParameters ?? Parameters)
		{
			evaluator.Parameters[name] = value;
		}
		// Values the binder lifted from the text. They are this execution's alone, so they go
		// where the plan reads them rather than ahead of its cached form.
		if (_shapeValues is { } shape)
		{
			for (int i = 0; i < shape.Count; i++)
			{
				// Shape values are written after the named parameters, so on a shared name the
				// shape value is the one read.
				evaluator.Parameters[StatementShape.NameOf(i)] = shape[i];
			}
		}
	}

	(QueryOperator Root, ExpressionEvaluator Evaluator) Plan(
		BoundQuery query, SelectStatement? statement, ElvitiaTransaction transaction,
		AccessToken? token, IReadOnlyList<BoundSortKey>? orderBy = null,
		PlanDiagnostics? diagnostics = null)
	{
		ExpressionEvaluator evaluator = NewEvaluator();
		QueryOperator plan = PlanQuery(query, statement, transaction, evaluator, token, 0, orderBy, diagnostics);
		return (plan, evaluator);
	}

	/// <summary>
	/// Plans a query, which is how a subquery plans at all: each one is its own
	/// query. <paramref name="baseOffset"/> is where the rows reaching it sit in
	/// the frame this tree writes into, so a subquery is bound nearer the root
	/// than the rows it correlates against.
	/// </summary>
	QueryOperator PlanQuery(
		BoundQuery query, SelectStatement? statement, ElvitiaTransaction transaction,
		ExpressionEvaluator evaluator, AccessToken? token, int baseOffset,
		IReadOnlyList<BoundSortKey>? orderBy = null, PlanDiagnostics? diagnostics = null)
	{
		IReadOnlyList<BoundSortKey> keys = orderBy ?? [];
		// A select's own ORDER BY takes precedence over keys handed in from outside.
		QueryOperator plan = query switch
		{
			BoundSetOperation operation => SortAbove(
				PlanSetOperation(operation, transaction, evaluator, token, baseOffset),
				keys, query, evaluator),
			BoundSelect select => PlanSelect(
				select, transaction, evaluator, token, baseOffset,
				select.OrderBy is { Count: > 0 } own ? own : keys, diagnostics,
				// What bounds the result set. A plain LIMIT arrives as the statement's
				// own, and only reaches this shrink through that request; TOP and FETCH
				// arrive as the select's. Counting only TOP/FETCH here is what let
				// `ORDER BY x LIMIT 100` read and sort every row before taking 100.
				select.Top is not null || select.Fetch is not null ||
					statement?.Fetch is not null),
			_ => throw new ElvitiaQueryException(query.GetType().Name + " is bound but not planned yet"),
		};
		// The statement's limit wraps both set operations and selects.
		return PlanLimit(plan, query, statement);
	}

	/// <summary>
	/// A set operation sorts over a concatenated row, so the keys cannot be evaluated
	/// against it; they reference the arm output they become.
	/// </summary>
	static QueryOperator SortAbove(
		QueryOperator plan, IReadOnlyList<BoundSortKey> keys,
		BoundQuery query, ExpressionEvaluator evaluator)
	{
		// With no keys the plan is returned unchanged.
		if (keys.Count == 0)
		{
			return plan;
		}
		// Reading the output by the ordinal the binder resolved, so a key whose
		// value is an expression is sorted by what it produces.
		return new SortOperator(plan,
		[
			..keys.Select(key => new SortKey(
				new BoundSlotReference(query.Span, query.Outputs[key.OutputOrdinal].Value.Type,
					key.OutputOrdinal),
				key.Descending))
		], evaluator);
	}

	QueryOperator PlanSetOperation(
		BoundSetOperation operation, ElvitiaTransaction transaction,
		ExpressionEvaluator evaluator, AccessToken? token, int baseOffset)
	{
		// Both arms share the evaluator and baseOffset, so they write the same frame slots. They
		// get no statement, so the outer LIMIT applies only above the set operation.
		return new SetOperationOperator(
			PlanQuery(operation.Left, null, transaction, evaluator, token, baseOffset),
			PlanQuery(operation.Right, null, transaction, evaluator, token, baseOffset),
			operation.Operator, operation.IsAll);
	}

	/// <summary>
	/// The working table is bound while the arms are planned, so each arm takes
	/// it as its source; the binding that was in force before is restored once
	/// planning is done.
	/// </summary>
	QueryOperator PlanRecursiveCte(
		BoundRecursiveCte recursive, int width, ElvitiaTransaction transaction,
		ExpressionEvaluator evaluator, AccessToken? token)
	{
		var workingTable = new List<Row>();
		List<Row>? priorWorkingTable = _recursiveWorkingTable;
		// The list is shared by reference: arms planned now read it, and the operator fills it at
		// run time.
		_recursiveWorkingTable = workingTable;
		try
		{
			var anchors = recursive.Anchors
				.Select(arm => PlanQuery(arm, null, transaction, evaluator, token, 0))
				.ToList();
			var recursives = recursive.RecursiveArms
				.Select(arm => PlanQuery(arm, null, transaction, evaluator, token, 0))
				.ToList();
			return new RecursiveCteOperator(anchors, recursives, workingTable,
				recursive.IsAll, width, 10000);
		}
		finally
		{
			// Restored in finally so a nested recursive CTE, or a planning error, leaves the
			// enclosing binding in place.
			_recursiveWorkingTable = priorWorkingTable;
		}
	}

	/// <summary>
	/// The operator tree for a SELECT against a row source. Filter, sort, window
	/// functions, projection, distinct: consumers stream from the top.
	/// </summary>
	QueryOperator PlanSelect(
		BoundSelect select, ElvitiaTransaction transaction,
		ExpressionEvaluator evaluator, AccessToken? token, int baseOffset,
		IReadOnlyList<BoundSortKey> orderBy, PlanDiagnostics? diagnostics,
		bool limited)
	{
		QueryOperator plan = BuildRowSource(select, transaction, evaluator, token, baseOffset,
			out int width, out bool ordered, diagnostics, orderBy: orderBy, maskColumns: true,
			limited: limited);
		List<BoundExpression> outputs =
			[.. ((BoundQuery)select).Outputs.Select(o => o.Value)];

		BoundExpression? having = select.Having;
		int aggregateCount = 0;

		if (select.GroupBy is not null || having is not null ||
			outputs.Any(BoundTree.ContainsAggregate))
		{
			// A subquery's rows carry the enclosing row's slots first, so its aggregate slots
			// follow the whole frame, not only its own columns.
			AggregateSlotRewriter rewriter = new(baseOffset + width);
			for (int i = 0; i < outputs.Count; i++)
			{
				outputs[i] = rewriter.Visit(outputs[i]);
			}

			having = having is null ? null : rewriter.Visit(having);

			// The leaf and the one aggregate every plain analytics query
			// asks: a bare COUNT(*) reads the header bit instead of the
			// tuple, out of every version including the dead ones.
			if (having is null && select.GroupBy is null && select.Where is null &&
				select.Sources is { Count: 1 } count &&
				count[0] is { Table: CatalogTable analyticsTable } &&
				plan is HeapScanOperator && IsBareCountStar(rewriter.Aggregates))
			{
				// This applies only while the plan is still a bare heap scan, so a seek or ordered
				// scan chosen below rules the shortcut out.
				plan = new CountVisibleOperator(_heaps(analyticsTable), analyticsTable,
					transaction, _transactions.CommitLog, token ?? AccessToken.None, width);
			}
			// And GROUP BY one column of it: the common companion query, from
			// no content at all, answered from an index on the column when one
			// exists.
			else if (having is null && select.Where is null &&
				select.Sources is { Count: 1 } group &&
				group[0] is { Table: CatalogTable groupTable } &&
				plan is HeapScanOperator &&
				IsBareCountStar(rewriter.Aggregates) &&
				select.GroupBy is [BoundColumn { SourceIndex: var sourceIndex,
					Column: { Type.Kind: SqlTypeKind.Integer } } by] &&
				sourceIndex == select.Sources[0].Index)
			{
				// A plain grouped count orders its groups by key. With an ORDER
				// BY above it the sort places them again, so the key order is
				// not the order the caller asked for and would be computed and
				// thrown away.
				bool keyOrder = orderBy.Count == 0 && IsCompactGroupedCountSelect(outputs, by, width);
				if (TryIndexForGroupColumn(groupTable, by.Column.Path) is { } analyticsIndex)
				{
					plan = new IndexGroupedCountOperator(
						_heaps(groupTable), analyticsIndex, groupTable, by.Column, transaction,
						_transactions.CommitLog, token ?? AccessToken.None, width, keyOrder);
				}
				else
				{
					plan = new GroupedCountOperator(
						_heaps(groupTable), groupTable, by.Column, transaction,
						_transactions.CommitLog, token ?? AccessToken.None, width, keyOrder);
				}
			}
			else
			{
				// The wrapper has no predicate of its own. If fusion fails, the AggregateOperator
				// takes the unwrapped plan, not the wrapper.
				bool wrappedVectorized = Vectorize && IsBatchable(plan) &&
					select.Sources.Count == 1 && width > 0;
				QueryOperator vectorizedInput = wrappedVectorized
					? new Vectorized.VectorizedFilterOperator(
						plan, null, width, _catalog.Paths, evaluator)
					: plan;

				// A filter-only scan can carry the aggregate into the same
				// pass, so the group rows are produced once instead of
				// filtering into a frame and reading it back.
				plan = having is null &&
					vectorizedInput is
					Vectorized.VectorizedFilterOperator { Projects: false, Aggregates: false } fusable &&
					FuseAggregates(fusable, rewriter.Aggregates, select.GroupBy,
						evaluator, width)
						is { } fused
						? fused
						: new AggregateOperator(
							plan, [.. select.GroupBy ?? []], rewriter.Aggregates, baseOffset + width, evaluator);
			}

			// This is set after every branch, so the count shortcuts still reserve their aggregate
			// slots in the projection width.
			aggregateCount = rewriter.Aggregates.Count;
		}

		if (having is not null)
		{
			plan = new FilterOperator(plan, having, evaluator);
		}

		int projectionWidth = baseOffset + width + aggregateCount;
		if (outputs.Any(BoundTree.ContainsWindow) || orderBy.Any(key => key.Value is not null && BoundTree.ContainsWindow(key.Value)))
		{
			WindowSlotRewriter rewriter = new(projectionWidth);

			// Outputs and sort keys, in frame order, because each returns the input
			// extended by its own columns.
			for (int i = 0; i < outputs.Count; i++)
			{
				outputs[i] = rewriter.Visit(outputs[i]);
			}

			// The keys are rewritten in a copy, and orderBy is then pointed at that copy for the
			// sort below.
			List<BoundSortKey> rewritten = [.. orderBy];
			for (int i = 0; i < rewritten.Count; i++)
			{
				BoundExpression? value = rewritten[i].Value;
				if (value is not null)
				{
					BoundSortKey key = rewritten[i];
					key = key with { Value = rewriter.Visit(value) };
					rewritten[i] = key;
				}
			}
			orderBy = rewritten;

			plan = new WindowOperator(plan, rewriter.Windows, projectionWidth, evaluator);
		}

		// An ordered access strategy already delivers the sequence, so the sort is skipped
		// whenever one was chosen.
		if (orderBy.Count > 0 && !ordered)
		{
			// A sort is blocking: it drains its input before the first row reaches
			// the consumer. A heap scan below it would therefore hold every page it
			// has read, for the whole time the sort is filling, and never release
			// one; on a large table that is the whole cache. The sort's rows are its
			// own after buffering, so the scan can copy what it reads instead.
			if (plan is HeapScanOperator arm)
			{
				plan = arm.WithTransientRows();
			}

			// A sort may run above `projection` because ORDER BY binds to outputs
			// or to source columns below the selection (the binder rejects an
			// aggregate result there). Output keys read the projected row they name;
			// a key with no output reads the source row itself.
			plan = new SortOperator(plan,
			[
				..orderBy.Select(key => new SortKey(
					key.OutputOrdinal >= 0 ? outputs[key.OutputOrdinal] : key.Value!,
					key.Descending))
			], evaluator, null, outputs);
		}
		// A scan's predicate and the expressions above it share the same
		// pinned page handle, so column reads and comparisons are direct memory
		// access rather than acquire/release pairs.
		else if (plan is Vectorized.VectorizedFilterOperator
			{ Projects: false, Aggregates: false } pushdown &&
			Fuse(pushdown, outputs, evaluator, width) is { } fusedSelect)
		{
			plan = fusedSelect;
		}
		// A seek can carry the projection above it in the same way.
		else if (TryFuseSeekProjection(plan, outputs, evaluator) is { } fusedSeek)
		{
			plan = fusedSeek;
		}
		else if (plan is GroupedCountOperator { CompactOutput: true } ||
			plan is IndexGroupedCountOperator { CompactOutput: true })
		{
			// The grouped shape has already chosen its own output row.
		}
		else
		{
			plan = new ProjectOperator(plan, outputs, evaluator);
		}

		// Distinct runs over the projected rows, so duplicates are judged on outputs, not source
		// columns.
		if (select.IsDistinct)
		{
			plan = new DistinctOperator(plan);
		}

		return plan;
	}

	/// <summary>
	/// The row source a SELECT draws from, with every conjunct resolved onto it: the WHERE
	/// split per source and rebased, and the ON conjuncts hoisted joins. The UPDATE and DELETE
	/// paths plan through this too; they used to filter a full scan and never saw any of it.
	/// </summary>
	/// <param name="diagnostics">Receives the strategy a seekable scan chose, where one was chosen.</param>
	QueryOperator BuildRowSource(
		BoundSelect select, ElvitiaTransaction transaction,
		ExpressionEvaluator evaluator, AccessToken? token, PlanDiagnostics? diagnostics = null,
		bool maskColumns = false) =>
		BuildRowSource(select, transaction, evaluator, token, baseOffset: 0,
			out _, out _, diagnostics, reorderable: false, maskColumns: maskColumns);

	QueryOperator BuildRowSource(
		BoundSelect select, ElvitiaTransaction transaction,
		ExpressionEvaluator evaluator, AccessToken? token, int baseOffset,
		out int width, out bool ordered, PlanDiagnostics? diagnostics,
		bool reorderable = true, IReadOnlyList<BoundSortKey>? orderBy = null,
		bool maskColumns = true, bool limited = false)
	{
		ordered = false;

		// The short overload passes reorderable as false, so the paths that use it keep the
		// written join order.
		if (Optimize && reorderable && JoinOrder.CanReorder(select))
		{
			select = JoinOrder.Reorder(select, OrderingModel(pushdownFilters(select)));
		}

		width = 0;
		// Each source's columns take consecutive slots in the frame, after the rows a
		// correlated subquery reads from further out.
		foreach (BoundSource source in select.From?.Sources ?? select.Sources)
		{
			foreach (CatalogColumn column in source.Columns)
			{
				// Slots run on from the correlated rows. With baseOffset 2 and sources of 3 and 2
				// columns, the slots are 2–4 and 5–6, and width ends at 5.
				int slot = baseOffset + width++;
				evaluator.ColumnLayout[(source.Index, column.Name)] = slot;
				if (!ReferenceEquals(column, source.Table?.DocumentColumn))
				{
					// The document column gets no path slot, and TryAdd keeps the first slot a
					// path was given if two columns share one.
					evaluator.PathLayout.TryAdd((source.Index, column.Path), slot);
				}
			}
		}

		// Where each conjunct lands is kept on the select, and worked out again only
		// when the optimizer switch has changed since it was kept.
		PlacementMemo? memo = select.Placement as PlacementMemo;
		if (memo is null || memo.Optimized != Optimize)
		{
			memo = Optimize
				? new PlacementMemo(true,
					PredicatePushdown.Plan(select), JoinConditionPlacement.Plan(select))
				: new PlacementMemo(false,
					new PredicatePushdown.Result(
						new Dictionary<int, BoundExpression>(), select.Where,
						new Dictionary<int, BoundExpression>()),
					new JoinConditionPlacement.Result(
						new Dictionary<BoundJoin, BoundExpression>(JoinConditionPlacement.ByIdentity),
						select.JoinConditions,
						new Dictionary<BoundJoin, BoundExpression>(JoinConditionPlacement.ByIdentity)));
			select.Placement = memo;
		}
		PredicatePushdown.Result pushdown = memo.Pushdown;
		JoinConditionPlacement.Result placement = memo.Placement;
		// Bare query execution reaches BuildRowSource directly, without the
		// executor's transaction-keyed facts; derive them on demand, and again
		// when the select is planned for another ORDER BY.
		QueryPlanningFacts? facts = select.PlanningFacts;
		// Facts are matched on list identity, so an equal but different ORDER BY list recomputes
		// them.
		if (facts is null || !ReferenceEquals(facts.OrderBy, orderBy))
		{
			facts = new QueryPlanningFacts(
				orderBy, DocumentSources(select, orderBy), ReadColumns(select, orderBy));
			select.PlanningFacts = facts;
		}

		QueryOperator plan = select.From is null
			? new SingleRowOperator()
			: BuildFrom(select.From, transaction, evaluator, token ?? AccessToken.None,
				pushdown.ToSource, placement.AtJoin, pushdown.BeforeRebase, placement.BeforeRebase,
				maskColumns ? facts.DocumentSources : null,
				maskColumns ? facts.ReadColumns : null);

		// Correlation outside the dependent branch sits at the front. It is not ordinary
		// source output, so joins and scans remain independent of the enclosing read.
		if (baseOffset > 0)
		{
			plan = new OuterRowOperator(plan, evaluator);
		}

		// Join conjuncts that found no join to sit at filter the whole row source.
		foreach (BoundExpression conjunct in placement.Residual)
		{
			plan = new FilterOperator(plan, conjunct, evaluator);
		}

		if (select.Where is not null)
		{
			// A seek on an indexed path, when the WHERE answers from it.
			plan = TrySeek(select, plan, transaction, evaluator, token, diagnostics) ?? plan;
			// An ordered access strategy is also a physical-property producer: once the index
			// can deliver the requested sequence, the logical sort above it is redundant.
			QueryOperator? orderedAccess = TryOrderedScan(
				select, plan, orderBy, limited, transaction, token, evaluator, diagnostics);
			if (orderedAccess is not null) { plan = orderedAccess; ordered = true; }

			// Equalities the seek already guarantees need not run again above it.
			// The seek's columns are narrowed to what the statement reads only when
			// no predicate remains above it, since a residual naming a masked column
			// would read it as never loaded.
			BoundExpression? safeSeekResidual = pushdown.Residual;
			// Only an index seek can have covered equalities dropped from the residual.
			if (safeSeekResidual is not null && plan is IndexSeekOperator safeSeekScan &&
				select.Sources[0].Table is { } safeSeekTable)
			{
				safeSeekResidual = DropSafeSeekCoveredEqualities(
					safeSeekResidual, safeSeekScan, safeSeekTable, evaluator);
			}
			if (safeSeekResidual is null &&
				plan is IndexSeekOperator seek &&
				maskColumns &&
				select.Sources[0].Table is { } seekTable &&
				NarrowSeekMask(select, orderBy, seek, seekTable) is { } seekMask)
			{
				plan = seek.WithColumnMask(seekMask);
			}
			if (safeSeekResidual is not null)
			{
				plan = IsBatchable(plan) && select.Sources.Count == 1
					? Filtered(plan, safeSeekResidual, evaluator, width,
						evaluator.ColumnLayout)
					: new FilterOperator(plan, safeSeekResidual, evaluator);
			}
		}

		// This runs for a select without WHERE, and again when the attempt above found no ordered
		// path.
		if (!ordered)
		{
			QueryOperator? orderedAccess = TryOrderedScan(
				select, plan, orderBy, limited, transaction, token, evaluator, diagnostics);
			if (orderedAccess is not null) { plan = orderedAccess; ordered = true; }
		}

		// Subqueries bind after this select's columns, so their frame begins at baseOffset +
		// width.
		PlanSubqueries(select, transaction, evaluator, token, baseOffset + width, orderBy);
		return plan;
	}
}
