using Brabevex.Engine.Language;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Grammar.DependencyParser;

/// <summary>
/// Walks a dependency parse and emits <b>grammatical reference mentions</b> for coreference
/// resolution: subjects, objects, possessors, passive agents and copular complements.
/// A coordinated subject ("John and Mary work at Google") yields one mention per conjunct
/// plus one joined mention covering the whole coordination.
/// </summary>
internal static class DependencyCorefMentions
{
	/// <summary>Mention candidates of one parsed sentence, in sentence order.</summary>
	public static IReadOnlyList<CorefMention> Extract(DependencyTree tree, int sentIdx, Vocab.Vocab vocab, ILanguage lang)
	{
		// Each mention is paired with the token position it sorts by; a joined coordination is
		// keyed by its first conjunct's position, so it sorts after that conjunct's own mention.
		var acc = new List<(int Pos, CorefMention M)>();
		var n = tree.Count;
		for (var idx = 1; idx <= n; idx++)
		{
			// Subtype suffixes are stripped, so "nsubj:pass" and "obl:agent" fall into the same
			// cases as their base relations.
			var cb = Base(tree.RelationOf(idx));
			switch (cb)
			{
				case Nsubj or Csubj:
				{
					// A relative/embedded verb's subject ("the rabbit that ran…", "rubies
					// that are red") is a subordinate subject.
					var role = IsEmbedded(tree, tree.HeadOf(idx)) ? MentionRole.SubordSubject : MentionRole.Subject;
					// Conjuncts always starts with idx itself, so a plain subject yields exactly
					// one mention and no joined one.
					var conj = tree.Conjuncts(idx);
					foreach (var k in conj)
						acc.Add((k, Mention(tree, k, sentIdx, role, vocab, lang)));
					// A joined mention is only added for a real coordination of two or more
					// conjuncts.
					if (conj.Count >= 2)
						acc.Add((idx, JoinedMention(tree, conj, sentIdx, role)));
					break;
				}
				// Unlike subjects, coordinated objects get one mention per conjunct but no joined
				// mention.
				case Obj or Iobj:
					foreach (var o in tree.Conjuncts(idx))
						acc.Add((o, Mention(tree, o, sentIdx, MentionRole.Object, vocab, lang)));
					break;
				case Nmod:
				{
					// Possessor: it has a `'s` (PART) case child, or is a pronoun.
					var pos = tree.ChildrenWith(idx, Case).Any(c => tree.Upos(c) == "PART") || tree.Upos(idx) == "PRON";
					if (pos)
						acc.Add((idx, Mention(tree, idx, sentIdx, MentionRole.Possessor, vocab, lang)));
					break;
				}
				case Obl:
					// A PROPN obl of a verb marked by "by" is the agent.
					if (IsPassiveAgent(tree, idx, lang))
						acc.Add((idx, Mention(tree, idx, sentIdx, MentionRole.SubordSubject, vocab, lang)));
					break;
			}
		}
		// Copular complements: every nominal conjunct of a head that has a `cop` child.
		for (var head = 1; head <= n; head++)
		{
			// Cop is matched against the full relation label here, so a subtyped cop child would
			// not be found.
			if (tree.FirstChild(head, Cop) == null) continue;
			foreach (var c in tree.Conjuncts(head))
			{
				var cu = tree.Upos(c);
				// Only nominal conjuncts become complements; an adjectival predicate ("is red")
				// yields nothing.
				if (cu != "NOUN" && cu != "PROPN") continue;
				acc.Add((c, Mention(tree, c, sentIdx, MentionRole.Complement, vocab, lang)));
			}
		}
		// Stable ordering is not guaranteed by List.Sort, so two mentions at one position may come
		// out in either order.
		acc.Sort((a, b) => a.Pos.CompareTo(b.Pos));
		return [.. acc.Select(x => x.M)];
	}

	private static CorefMention Mention(DependencyTree tree, int idx, int sentIdx, MentionRole role, Vocab.Vocab vocab, ILanguage lang)
	{
		// Anything not tagged PRON is treated as nominal, whatever its tag.
		var kind = tree.Upos(idx) == "PRON" ? MentionKind.Pronominal : MentionKind.Nominal;
		// Proper names keep their original casing, since lower-casing would hide that a
		// sentence-initial word is a name.
		var pn = kind == MentionKind.Nominal && tree.Upos(idx) == "PROPN" ? tree.PhraseOriginal(idx) : string.Empty;
		// The head id comes from the lower-cased head word alone, not the whole phrase.
		var head = TokenId.From(vocab.Intern(tree.Surface(idx)), 0);
		return new CorefMention(sentIdx, tree.Phrase(idx), pn, role, kind, head)
		{
			TypeHint = kind == MentionKind.Nominal ? TitleHint(tree, idx, lang) : string.Empty,
		};
	}

	/// <summary>
	/// Lexical type hint: the language's kind-anchor nouns among the head's own NOUN/PROPN
	/// children, space-joined. Empty when the table is empty or no child matches.
	/// </summary>
	private static string TitleHint(DependencyTree tree, int idx, ILanguage lang)
	{
		var titles = lang.KindAnchorNouns;
		if (titles.Count == 0) return string.Empty;
		List<string>? hit = null;
		// Children are scanned in sentence order, so the hint lists matches in that order and may
		// repeat a word.
		foreach (var (c, _) in tree.Children(idx))
		{
			var cu = tree.Upos(c);
			if (cu != "NOUN" && cu != "PROPN") continue;
			// Surfaces are lower-cased before lookup, so the anchor table's keys are expected
			// lower-case.
			var surf = tree.Surface(c).ToLowerInvariant();
			if (titles.ContainsKey(surf)) (hit ??= []).Add(surf);
		}
		return hit is null ? string.Empty : string.Join(' ', hit);
	}

	private static CorefMention JoinedMention(DependencyTree tree, IReadOnlyList<int> conj, int sentIdx, MentionRole role)
	{
		// Conjunct phrases are joined with " and " whatever the actual conjunction was, e.g.
		// "john" and "mary" give "john and mary".
		var surf = string.Join(" and ", conj.Select(tree.Phrase));
		// An original-cased name is kept only when every conjunct is PROPN; one common noun
		// empties it.
		var orig = conj.All(c => tree.Upos(c) == "PROPN") ? string.Join(" and ", conj.Select(tree.PhraseOriginal)) : string.Empty;
		return new CorefMention(sentIdx, surf, orig, role, MentionKind.Nominal);
	}

	/// <summary>
	/// "walked by John": a PROPN `obl` whose head is a VERB and that carries the case
	/// marker "by". Temporal phrases are excluded via <see cref="ILanguage.IsTemporalSurface"/>.
	/// </summary>
	private static bool IsPassiveAgent(DependencyTree tree, int d, ILanguage lang)
	{
		// Checks run cheapest first; the temporal test on the phrase is left for last.
		if (tree.Upos(d) != "PROPN") return false;
		if (tree.Upos(tree.HeadOf(d)) != "VERB") return false;
		if (!tree.ChildrenWith(d, Case).Any(c => string.Equals(tree.Surface(c), "by", StringComparison.OrdinalIgnoreCase))) return false;
		return !lang.IsTemporalSurface(tree.Phrase(d));
	}

	/// <summary>
	/// True when <paramref name="verb"/> heads a relative clause (UD `acl`), an adverbial
	/// clause (`advcl`), a complement clause (`ccomp`), or an open clausal complement
	/// (`xcomp`).
	/// </summary>
	private static bool IsEmbedded(DependencyTree tree, int verb)
	{
		// Head 0 is ROOT, which has no relation of its own, so it is never embedded.
		if (verb < 1) return false;
		var r = Base(tree.RelationOf(verb));
		return r is "acl" or "advcl" or "ccomp" or "xcomp";
	}

	// ---- UD relation normalisation ----------------------------------------------------

	private static string Base(string rel)
	{
		var colon = rel.IndexOf(':');
		return colon < 0 ? rel : rel[..colon];
	}

	private const string Nsubj = "nsubj", Csubj = "csubj", Obj = "obj", Iobj = "iobj",
		Cop = "cop", Nmod = "nmod", Case = "case", Obl = "obl";
}
