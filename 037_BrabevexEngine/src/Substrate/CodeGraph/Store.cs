namespace Brabevex.Engine.Substrate.CodeGraph;

/// <summary>
/// The code substrate's working store: a flat table of <see cref="CodeFact"/> rows with twin indexes
/// for the two access shapes the v0 cascade leans on — forward (<see cref="Query"/> by subject) and
/// reverse (<see cref="QueryReverse"/> by object name). Dedups on the (Subject, Relation, Object,
/// SourceFile) tuple so re-indexing the same file is idempotent.
/// </summary>
/// <remarks>
/// In-memory only, matching the runtime layer's Store pattern: see Brabevex.Engine/Substrate/README.md
/// for the deferred persistence step. Single-writer / many-readers.
/// </remarks>
public sealed class Store
{
	/// <summary>
	/// Row numbers are positions in this list. Both indexes store these positions, so rows must
	/// never be removed in place; removal goes through Load, which rebuilds everything.
	/// </summary>
	private readonly List<CodeFact> _facts = new();
	private readonly Dictionary<string, List<int>> _bySubj = new(StringComparer.Ordinal);
	private readonly Dictionary<string, List<int>> _byObj = new(StringComparer.Ordinal);
	/// <summary>
	/// Holds (Subject, Relation, Object, SourceFile) only. Line span, SourceKind and ContentHash
	/// are not part of the key, so the same call made twice in one file keeps only the first row.
	/// </summary>
	private readonly HashSet<DedupKey> _seen = new();

	public IReadOnlyList<CodeFact> Facts => _facts;
	public int Count => _facts.Count;
	public bool IsEmpty => _facts.Count == 0;

	/// <summary>Insert/upsert <paramref name="fact"/>. No-op (returns null) if an identical row already exists.</summary>
	public int? Record(CodeFact fact)
	{
		ArgumentNullException.ThrowIfNull(fact);
		var key = new DedupKey(fact.Subject, fact.Relation, fact.Object, fact.SourceFile);
		// A duplicate leaves every index untouched, so a second Record of the same fact returns
		// null and the first row's data wins.
		if (!_seen.Add(key)) return null;
		// The row number must be taken before the Add so that it equals the new element's index.
		var row = _facts.Count;
		_facts.Add(fact);
		Index(_bySubj, fact.Subject, row);
		Index(_byObj, fact.Object, row);
		return row;
	}

	/// <summary>Forward query: facts whose Subject is <paramref name="subject"/>, optionally narrowed to a single relation. Results in stored (stable, alignment) order.</summary>
	public List<CodeFact> Query(string subject, CodeRelation? relationFilter = null)
		=> QueryIndex(_bySubj, subject, relationFilter);

	/// <summary>Reverse query: facts whose Object is <paramref name="objectKey"/> (typically a typed identifier like <c>Store.Record</c>). Lets the cascade walk "who calls X" without re-parsing every file.</summary>
	public List<CodeFact> QueryReverse(string objectKey, CodeRelation? relationFilter = null)
		=> QueryIndex(_byObj, objectKey, relationFilter);

	/// <summary><see cref="Query"/> size: the indexed count under <paramref name="subject"/> (optionally narrowed to a single relation) without materializing the row list. Walks the index dictionary's <c>List&lt;int&gt;</c> directly and counts matching rows instead of allocating a <c>List&lt;CodeFact&gt;</c>.</summary>
	public int QueryCount(string subject, CodeRelation? relationFilter = null)
		=> CountIndex(_bySubj, subject, relationFilter, _facts);

	/// <summary><see cref="QueryReverse"/> size: the indexed count where the fact's Object is <paramref name="objectKey"/> (optionally narrowed to a single relation) without materializing the row list; walks <c>_byObj</c> directly.</summary>
	public int QueryReverseCount(string objectKey, CodeRelation? relationFilter = null)
		=> CountIndex(_byObj, objectKey, relationFilter, _facts);

	/// <summary>Drop every fact whose <see cref="CodeFact.SourceFile"/> matches <paramref name="sourceFile"/>. Rebuilds the table + both indexes from the survivors so subsequent <see cref="Query"/> / <see cref="QueryReverse"/> results stay consistent with the post-drop store. Returns the number of facts removed (0 when nothing matched).</summary>
	public int RemoveBySourceFile(string sourceFile)
	{
		ArgumentException.ThrowIfNullOrEmpty(sourceFile);
		// An early exit lets a store that was never loaded skip the list allocation entirely.
		if (_facts.Count == 0) return 0;
		var kept = new List<CodeFact>(_facts.Count);
		var removed = 0;
		foreach (var f in _facts)
			if (string.Equals(f.SourceFile, sourceFile, StringComparison.Ordinal)) removed++;
			else kept.Add(f);
		// Skipping Load when nothing matched keeps row numbers stable for callers that hold on to
		// them.
		if (removed == 0) return 0;
		// Load clears the collections and re-records the survivors, so row numbers after a removal
		// are compacted. Any row ids returned earlier by Record become invalid.
		Load(kept);
		return removed;
	}

	/// <summary>Returns the file's recorded content hash (from the first of its existing facts) so the incremental builder can compare against the on-disk byte hash and skip the re-extract on a match. Returns <c>false</c> when no facts from this file are loaded yet (cold first-pass ⇒ caller MUST extract).</summary>
	/// <remarks>One pass to detect membership + (if any) read the hash — ContentHash is a file-level invariant since every fact extracted from one parse of one file shares the same hash. O(N) scan over the stored facts.</remarks>
	public bool TryGetSourceFileHash(string sourceFile, out ulong hash)
	{
		ArgumentException.ThrowIfNullOrEmpty(sourceFile);
		// The first match is trusted as the file's hash. If facts with mixed hashes were ever
		// loaded for the same path, this returns whichever one was stored first.
		foreach (var f in _facts)
			if (string.Equals(f.SourceFile, sourceFile, StringComparison.Ordinal))
			{
				hash = f.ContentHash;
				return true;
			}
		// Callers must go by the return value, not by the hash, because 0 is also a possible real
		// hash.
		hash = 0UL;
		return false;
	}

	/// <summary>Replace the table from a pre-parsed fact set (clears the existing rows + indexes first so re-loading the same snapshot is idempotent). Goes through <see cref="Record"/> so the dedup-on-(Subject, Relation, Object, SourceFile) contract still holds — a snapshot whose rows happen to repeat collapses to one survivor rather than a duplicated query result.</summary>
	public void Load(IEnumerable<CodeFact> facts)
	{
		ArgumentNullException.ThrowIfNull(facts);
		_facts.Clear();
		_bySubj.Clear();
		_byObj.Clear();
		_seen.Clear();
		// Record's return value is discarded, so duplicates in the input are dropped silently and
		// no count of dropped rows is reported.
		foreach (var f in facts) Record(f);
	}

	// ── internals ────────────────────────────────────────────────────────────

	private List<CodeFact> QueryIndex(Dictionary<string, List<int>> index, string key, CodeRelation? relationFilter)
	{
		var result = new List<CodeFact>();
		if (!index.TryGetValue(key, out var rows)) return result;
		foreach (var r in rows)
		{
			var f = _facts[r];
			// Facts come back in insertion order within each key, because the index lists only
			// ever grow by appending.
			if (relationFilter is { } rel && f.Relation != rel) continue;
			result.Add(f);
		}
		return result;
	}

	private static int CountIndex(Dictionary<string, List<int>> index, string key, CodeRelation? relationFilter, List<CodeFact> facts)
	{
		if (!index.TryGetValue(key, out var rows)) return 0;
		// Without a filter, the size of the index list is the answer, in O(1).
		if (relationFilter is null) return rows.Count;
		var n = 0;
		foreach (var r in rows) if (facts[r].Relation == relationFilter.Value) n++;
		return n;
	}

	private static void Index(Dictionary<string, List<int>> index, string key, int row)
	{
		if (!index.TryGetValue(key, out var list))
		{
			list = new List<int>();
			index[key] = list;
		}
		list.Add(row);
	}

	private readonly record struct DedupKey(string Subject, CodeRelation Relation, string Object, string SourceFile);
}
