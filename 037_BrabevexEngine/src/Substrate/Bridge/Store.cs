namespace Brabevex.Engine.Substrate.Bridge;

/// <summary>In-memory bridge-edge working store, mirroring <see cref="CodeGraph.Store"/>'s pattern: flat list + a concept index + dedup. <see cref="MatchPrompt"/> is the cascade-side surface — given a prompt, return every edge whose NL concept text appears in the prompt. (No tokenization at v0 — word-boundary contains-check on lower-cased text; longest-match-first so "runtime context" wins over "runtime".)</summary>
public sealed class Store
{
	private readonly List<BridgeEdge> _edges = new();
	/// <summary>
	/// This is case-insensitive, unlike the dedup key in _seen, so "Debug" and "debug" share one
	/// index bucket but still count as separate edges.
	/// </summary>
	private readonly Dictionary<string, List<int>> _byConcept = new(StringComparer.OrdinalIgnoreCase);
	private readonly HashSet<DedupKey> _seen = new();

	public IReadOnlyList<BridgeEdge> Edges => _edges;
	public int Count => _edges.Count;
	public bool IsEmpty => _edges.Count == 0;

	public int? Record(BridgeEdge edge)
	{
		ArgumentNullException.ThrowIfNull(edge);
		ArgumentException.ThrowIfNullOrEmpty(edge.NlConcept);
		// A null symbol or tool maps to empty, so an edge with a null symbol and one with an empty
		// symbol are treated as the same edge.
		var key = new DedupKey(edge.NlConcept, edge.CodeSymbol ?? string.Empty, edge.ToolId ?? string.Empty);
		if (!_seen.Add(key)) return null;
		var row = _edges.Count;
		_edges.Add(edge);
		Index(_byConcept, edge.NlConcept, row);
		return row;
	}

	public List<BridgeEdge> Query(string nlConcept)
	{
		var result = new List<BridgeEdge>();
		// The lookup ignores case, so Query("DEBUG") returns edges recorded as "debug".
		if (!_byConcept.TryGetValue(nlConcept, out var rows)) return result;
		foreach (var r in rows) result.Add(_edges[r]);
		return result;
	}

	/// <summary>Return every bridge edge whose NL concept occurs in <paramref name="prompt"/>. Word-boundary anchored (so a concept never matches a substring inside an unrelated word); longest-match-first (so multi-word concepts win over their substrings). One edge per concept. Order: longest concept first, deterministic.</summary>
	public List<BridgeEdge> MatchPrompt(string prompt)
	{
		ArgumentNullException.ThrowIfNull(prompt);
		// The check for an empty store comes after the null check, so a null prompt throws even
		// when no edges are loaded.
		if (_edges.Count == 0) return new();
		var hits = new List<(BridgeEdge Edge, int Length)>();
		var seenConcepts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// Lower-casing uses the invariant culture, matching ContainsPhrase, so both sides are
		// folded the same way before the ordinal search.
		var lower = prompt.ToLowerInvariant();
		// Whole-concept matching, longest concept first. The same concept appears as several edges (one per attached code symbol / tool id), so the "already entered" gate is per-CONCEPT, not per-edge.
		foreach (var e in _edges.OrderByDescending(e => e.NlConcept.Length))
		{
			// Only the first edge per concept, in stable length-descending order (earliest
			// recorded among ties), is tested and returned. Other symbols or tools attached to the
			// same concept are never returned here.
			if (!seenConcepts.Add(e.NlConcept)) continue;
			if (ContainsPhrase(lower, e.NlConcept)) hits.Add((e, e.NlConcept.Length));
		}
		// Every concept that matches is kept; shorter concepts found inside a longer hit are not
		// removed. "runtime context" and "runtime" both come back, with the longer one first.
		return hits
			.OrderByDescending(h => h.Length)
			.Select(h => h.Edge)
			.ToList();
	}

	/// <summary>True when <paramref name="phrase"/> occurs in <paramref name="lowerPrompt"/> at a word boundary — not embedded in a longer run of letters/digits. Walks every occurrence of the phrase so a false hit early in the prompt doesn't mask a genuine word-boundary hit later.</summary>
	private static bool ContainsPhrase(string lowerPrompt, string phrase)
	{
		var p = phrase.ToLowerInvariant();
		// An empty phrase would match at every index, so it is rejected. Record already refuses
		// empty concepts.
		if (p.Length == 0) return false;
		var idx = lowerPrompt.IndexOf(p, StringComparison.Ordinal);
		while (idx >= 0)
		{
			// A concept that starts or ends with punctuation only checks the neighbouring
			// character. For example, "p99" in "p99x" fails the check after the match, because 'x'
			// is a letter.
			var before = idx == 0 || !char.IsLetterOrDigit(lowerPrompt[idx - 1]);
			var endIdx = idx + p.Length;
			var after = endIdx >= lowerPrompt.Length || !char.IsLetterOrDigit(lowerPrompt[endIdx]);
			if (before && after) return true;
			// The search resumes after the end of the rejected occurrence, not at idx+1.
			// Overlapping occurrences such as "aa" inside "aaa" are therefore not re-examined.
			idx = endIdx >= lowerPrompt.Length ? -1 : lowerPrompt.IndexOf(p, endIdx, StringComparison.Ordinal);
		}
		return false;
	}

	public void Load(IEnumerable<BridgeEdge> edges)
	{
		ArgumentNullException.ThrowIfNull(edges);
		_edges.Clear();
		_byConcept.Clear();
		_seen.Clear();
		foreach (var e in edges) Record(e);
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

	private readonly record struct DedupKey(string Concept, string CodeSymbol, string ToolId);
}
