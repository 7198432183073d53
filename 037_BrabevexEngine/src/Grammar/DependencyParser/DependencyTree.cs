namespace Brabevex.Engine.Grammar.DependencyParser;

/// <summary>
/// POS-independent traversal of a <see cref="DependencyParse"/>: callers ask for a dependent
/// structure (<see cref="NounPhrase"/>, <see cref="PropertyPhrase"/>, <see cref="Conjuncts"/>)
/// and the tree follows the parser's arcs.
/// <para>
/// Most helpers match on the <b>base</b> relation — the part before any subtype suffix
/// (<c>obj:inv</c> → <c>obj</c>), the Universal-Dependencies convention.
/// </para>
/// </summary>
public sealed class DependencyTree
{
	// Relation names the traversal keys on — one place, never repeated as cousin strings.
	private const string Flat = "flat", Compound = "compound", Conj = "conj", Amod = "amod",
		Nummod = "nummod", Nmod = "nmod", Det = "det", Case = "case";

	private readonly DependencyParse _p;

	/// <summary>Children of each head (index = 1-based word), as (childIdx, relation), in sentence order.</summary>
	private readonly List<(int Child, string Rel)>[] _children;

	/// <summary>Build the out-degree adjacency from the flat head/relation arrays.</summary>
	public DependencyTree(DependencyParse parse)
	{
		// The parse is kept by reference; its lists are not copied.
		_p = parse ?? throw new ArgumentNullException(nameof(parse));
		var n = parse.Tokens.Count;
		// Slot 0 collects words whose head is ROOT.
		_children = new List<(int, string)>[n + 1];                 // index 0 = ROOT, 1..n = words
		for (var i = 0; i <= n; i++) _children[i] = [];
		// Children are appended in word order, so every child list is already in sentence order.
		for (var c = 1; c <= n; c++)
			_children[parse.Heads[c - 1]].Add((c, parse.Relations[c - 1]));
	}

	/// <summary>The underlying parse (tokens, tags, flat heads/relations).</summary>
	public DependencyParse Parse => _p;

	/// <summary>Number of words (excluding ROOT).</summary>
	public int Count => _p.Tokens.Count;

	/// <summary>Universal POS tag of the 1-based word <paramref name="idx"/>.</summary>
	public string Upos(int idx) => _p.Upos[idx - 1];

	/// <summary>Head of word <paramref name="idx"/> (1-based; 0 = ROOT).</summary>
	public int HeadOf(int idx) => _p.Heads[idx - 1];

	/// <summary>Full relation label of word <paramref name="idx"/> (may carry a subtype suffix).</summary>
	public string RelationOf(int idx) => _p.Relations[idx - 1];

	/// <summary>Lower-cased surface form of the 1-based word <paramref name="idx"/>.</summary>
	public string Surface(int idx) => _p.Tokens[idx - 1].ToLowerInvariant();

	/// <summary>Original-cased surface form of the 1-based word <paramref name="idx"/>.</summary>
	public string SurfaceOriginal(int idx) => _p.Tokens[idx - 1];

	/// <summary>Children of <paramref name="head"/> (0 = ROOT) as (child, relation), sentence order.</summary>
	public IReadOnlyList<(int Child, string Rel)> Children(int head) => _children[head];

	/// <summary>First child of <paramref name="head"/> carrying <paramref name="rel"/>.</summary>
	public int? FirstChild(int head, string rel)
	{
		// Matches the full label, not its base, so "cop" will not match a subtyped child.
		foreach (var (c, r) in _children[head])
			if (r == rel) return c;
		return null;
	}

	/// <summary>Every child of <paramref name="head"/> carrying <paramref name="rel"/>, in sentence order.</summary>
	public IEnumerable<int> ChildrenWith(int head, string rel)
	{
		foreach (var (c, r) in _children[head])
			if (r == rel) yield return c;
	}

	/// <summary>
	/// <paramref name="head"/> plus the transitive closure of its <c>conj</c> children — the
	/// conjunct set of a coordination ("ballet and jazz guitar"). The head comes first, then
	/// the conjuncts in traversal order.
	/// </summary>
	public List<int> Conjuncts(int head)
	{
		// No visited set is used; this relies on conj arcs forming a tree, which a cyclic head
		// array would break.
		var set = new List<int> { head };
		var stack = new Stack<int>();
		stack.Push(head);
		while (stack.Count > 0)
		{
			var idx = stack.Pop();
			foreach (var (c, r) in _children[idx])
			{
				// Exact match: a subtyped conj label is not followed.
				if (r != Conj) continue;
				set.Add(c);
				stack.Push(c);
			}
		}
		return set;
	}

	/// <summary>
	/// The lower-cased nominal phrase built under <paramref name="head"/>: the head plus its
	/// transitive flat/compound dependents tagged PROPN, NOUN, NUM or ADJ, in sentence order.
	/// </summary>
	public string Phrase(int head)
	{
		var idxs = PhraseIndices(head);
		return string.Join(' ', idxs.Select(i => _p.Tokens[i - 1].ToLowerInvariant()));
	}

	/// <summary>
	/// <see cref="Phrase"/> with the ORIGINAL surface preserved — needed wherever case is the
	/// signal (a sentence-initial PROPN lowercases identically to a common noun).
	/// </summary>
	public string PhraseOriginal(int head)
	{
		var idxs = PhraseIndices(head);
		return string.Join(' ', idxs.Select(i => _p.Tokens[i - 1]));
	}

	/// <summary>
	/// <see cref="Phrase"/> plus the <c>det</c> children of the phrase head itself. Only the
	/// phrase head's own determiners count.
	/// </summary>
	public string PhraseWithDeterminer(int head)
	{
		var idxs = PhraseIndices(head);
		foreach (var (c, r) in _children[head])
			if (Base(r) == Det) idxs.Add(c);
		// Determiners must be merged back into sentence order, e.g. a head at 3 with det at 2
		// gives [2, 3].
		idxs.Sort();
		return string.Join(' ', idxs.Select(i => _p.Tokens[i - 1].ToLowerInvariant()));
	}

	private List<int> PhraseIndices(int head)
	{
		var set = new List<int> { head };
		var stack = new Stack<int>();
		stack.Push(head);
		while (stack.Count > 0)
		{
			var idx = stack.Pop();
			foreach (var (c, rel) in _children[idx])
			{
				// Exact labels: subtyped flat or compound dependents are not joined, unlike in
				// Collect.
				if (rel is not (Flat or Compound)) continue;
				// Only nominal, numeric and adjectival dependents join the phrase.
				var cu = Upos(c);
				// A dependent with another tag is skipped along with everything beneath it.
				if (cu is not ("PROPN" or "NOUN" or "NUM" or "ADJ")) continue;
				set.Add(c); stack.Push(c);
			}
		}
		set.Sort();
		return set;
	}

	/// <summary>
	/// The SUBJECT/NP surface of <paramref name="head"/>: the head plus flat/compound/amod/nummod
	/// modifiers and adnominal "of"-PPs, recursively. Below the head, determiners and case
	/// markers of the collected nodes join as well; the head's own determiner does not.
	/// </summary>
	/// <param name="head">The word whose headed noun phrase to build.</param>
	public string NounPhrase(int head)
	{
		// A SortedSet both removes duplicates and keeps positions in sentence order.
		var idxs = new SortedSet<int> { head };
		Collect(head, true, idxs);
		return string.Join(' ', idxs.Select(i => _p.Tokens[i - 1].ToLowerInvariant()));
	}

	private void Collect(int node, bool top, SortedSet<int> idxs)
	{
		foreach (var (c, r) in _children[node])
		{
			var b = Base(r);
			if (b is Flat or Compound or Amod or Nummod)
			{
				// Recursion passes top = false, so determiners and case markers are taken only
				// below the head.
				idxs.Add(c); Collect(c, false, idxs);
			}
			else if (b == Nmod && HasOfCase(c))
			{
				// "of"-PPs only: "the constant of change", "the name of the show".
				idxs.Add(c); Collect(c, false, idxs);
			}
			else if (!top && (b == Det || b == Case))
			{
				// A determiner (or a preposition inside a collected "of"-PP) beneath a
				// collected node: "the exact name OF THE company" is one span.
				idxs.Add(c);
			}
		}
	}

	/// <summary>
	/// The property-query PHRASE of <paramref name="head"/>: its core plus its flat/compound
	/// dependents and its "of"-complement PPs — never the head's own determiner
	/// ("the color of the rose" → "color of the rose"). Deterministic.
	/// </summary>
	/// <param name="head">The word whose property-query phrase to build.</param>
	public string PropertyPhrase(int head)
	{
		var idxs = new SortedSet<int> { head };
		CollectOfComplements(head, idxs);
		return string.Join(' ', idxs.Select(i => _p.Tokens[i - 1].ToLowerInvariant()));
	}

	private void CollectOfComplements(int node, SortedSet<int> idxs)
	{
		foreach (var (c, r) in _children[node])
		{
			var b = Base(r);
			if (b is Flat or Compound)
			{
				// Flat/compound children recurse through this method, so their "of"-PPs are
				// collected too.
				idxs.Add(c); CollectOfComplements(c, idxs);
			}
			else if (b == Nmod && HasOfCase(c))
			{
				// "the color of the rose": the nmod:of's head, with its own determiner
				// and case marker, is collected via the NP collector below it.
				idxs.Add(c); Collect(c, false, idxs);
			}
		}
	}

	/// <summary>
	/// <paramref name="head"/> plus its <c>flat</c>/<c>compound</c>/<c>amod</c> and <c>nummod</c>
	/// modifiers, recursively — the modified-head surface of a bare-adjective primary
	/// ("California home"). Returned lower-cased in sentence order.
	/// </summary>
	/// <param name="head">The word whose modified-head span to build.</param>
	public string ModifiedHead(int head)
	{
		var idxs = new SortedSet<int> { head };
		CollectModifiers(head, idxs, true);
		return string.Join(' ', idxs.Select(i => _p.Tokens[i - 1].ToLowerInvariant()));
	}

	/// <summary>
	/// The modified-noun span of <paramref name="head"/> WITHOUT its cardinality words:
	/// <c>flat</c>/<c>compound</c>/<c>amod</c> modifiers only, recursively. Deterministic.
	/// </summary>
	public string AttributiveHead(int head)
	{
		var idxs = new SortedSet<int> { head };
		CollectModifiers(head, idxs, false);
		return string.Join(' ', idxs.Select(i => _p.Tokens[i - 1].ToLowerInvariant()));
	}

	/// <summary>
	/// <see cref="AttributiveHead"/> plus the <c>det</c> children of <paramref name="head"/>
	/// itself ("the more expensive X").
	/// </summary>
	public string AttributiveHeadWithDeterminer(int head)
	{
		var idxs = new SortedSet<int> { head };
		CollectModifiers(head, idxs, false);
		foreach (var (c, r) in _children[head])
			if (Base(r) == Det) idxs.Add(c);
		return string.Join(' ', idxs.Select(i => _p.Tokens[i - 1].ToLowerInvariant()));
	}

	/// <summary>
	/// Modifier collection with a pluggable <c>nummod</c> policy: flat/compound/amod always,
	/// <c>nummod</c> only when <paramref name="nummod"/> is set.
	/// </summary>
	private void CollectModifiers(int node, SortedSet<int> idxs, bool nummod)
	{
		foreach (var (c, r) in _children[node])
		{
			var b = Base(r);
			// Nummod is never collected when the flag is off, and neither is anything beneath it.
			if (b is Flat or Compound or Amod || (nummod && b == Nummod))
			{
				idxs.Add(c); CollectModifiers(c, idxs, nummod);
			}
		}
	}

	/// <summary>True when <paramref name="node"/> has a case child whose surface is "of".</summary>
	private bool HasOfCase(int node)
	{
		foreach (var (c, r) in _children[node])
			if (Base(r) == Case && _p.Tokens[c - 1].ToLowerInvariant() == "of") return true;
		return false;
	}

	// ---- UD relation normalisation ----------------------------------------------------

	/// <summary>Strip UD relation subtype suffix (<c>:X</c>): <c>nmod:as</c> → <c>nmod</c>, <c>obj</c> → <c>obj</c>.</summary>
	private static string Base(string rel)
	{
		var colon = rel.IndexOf(':');
		return colon < 0 ? rel : rel[..colon];
	}
}
