namespace Brabevex.Engine.Compose.Bank;

using System.Text;
using Brabevex.Engine.Language;
using Brabevex.Engine.Substrate.GrammarTriples;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

/// <summary>
/// Fills a <see cref="Template"/>'s slots from a record <em>at render time</em>. Because inflection
/// (<c>-ed</c>, <c>-s</c>), punct, and slot order are computed here rather than baked into
/// template text, one template works for every record of its slot-skeleton and the same
/// evidence is realised in subject- or object-cued order. Relative pronouns are skipped.
/// </summary>
public static class BankRender
{
	/// <summary>
	/// Realises <paramref name="record"/> through <paramref name="template"/>. A relative-clause
	/// pronoun on the surface is <see cref="RenderResult"/> <c>Skip</c>. Fills <see cref="SlotKind.Mod"/>
	/// from <paramref name="record"/>'s <see cref="Record.ModifiersJoined"/> (pipe-split); extra
	/// template <c>Mod</c> slots beyond parsed modifiers render empty.
	/// </summary>
	public static RenderResult Render(Record record, Template template, Vocab vocab, ILanguage lang)
	{
		ArgumentNullException.ThrowIfNull(record);
		ArgumentNullException.ThrowIfNull(template);
		ArgumentNullException.ThrowIfNull(vocab);
		ArgumentNullException.ThrowIfNull(lang);

		// A relative pronoun in subject or object position is skipped outright rather than
		// rendered as a fragment.
		if (lang.IsRelativePronoun(record.Subj.Surface))
		{
			return new RenderResult.Skip(SkipReason.RelativePronoun);
		}

		if (record.Obj is { } objEntity && lang.IsRelativePronoun(objEntity.Surface))
		{
			return new RenderResult.Skip(SkipReason.RelativePronoun);
		}

		var mods = SplitMods(record.ModifiersJoined);
		var sb = new StringBuilder();
		foreach (var part in template.Parts)
		{
			switch (part)
			{
				case Part.Literal lit:
					sb.Append(lit.Text);
					break;
				case Part.SlotPart sp:
					sb.Append(FillSlot(sp.Slot, record, mods, vocab, lang));
					break;
			}
		}

		// Cleanup runs before the emptiness test so a sentence made only of empty slots and spaces
		// collapses to "" or "." and is skipped as Empty.
		var sentence = Cleanup(sb.ToString(), lang);
		var trimmed = sentence.Trim();
		if (trimmed.Length == 0 || trimmed == ".")
		{
			return new RenderResult.Skip(SkipReason.Empty);
		}

		return new RenderResult.Ok(sentence);
	}

	/// <summary>
	/// The post-processed rendered sentence is <see cref="RenderResult.Ok"/> and is returned;
	/// a non-<c>Ok</c> outcome yields <see cref="string.Empty"/>. For display/probing callers.
	/// </summary>
	public static string RenderPlain(Record record, Template template, Vocab vocab, ILanguage lang) =>
		Render(record, template, vocab, lang) is RenderResult.Ok ok ? ok.Sentence : string.Empty;

	/// <summary>
	/// The tense a bank template's surface carries, inferred from its slot skeleton: a
	/// <see cref="SlotKind.VerbPresent"/> marks a present-tense template (<see cref="Tense.Present"/>), a
	/// past-tense <see cref="SlotKind.Verb"/> or past copula (<c>was</c>/<c>were</c>) marks past
	/// (<see cref="Tense.Past"/>); a copula-less, slot skeleton is <see cref="Tense.Tenseless"/>.
	/// </summary>
	internal static Tense TemplateTense(Template tmpl)
	{
		ArgumentNullException.ThrowIfNull(tmpl);
		foreach (var part in tmpl.Parts)
		{
			if (part is Part.SlotPart { Slot.Kind: SlotKind.VerbPresent })
			{
				return Tense.Present;
			}

			// The first slot or tense-bearing literal wins, so part order decides the tense when a
			// template mixes carriers.
			if (part is Part.SlotPart { Slot.Kind: SlotKind.Verb })
			{
				return Tense.Past;
			}

			if (part is Part.Literal lit)
			{
				// Words are matched with surrounding spaces, so a literal that starts or ends with
				// "was" or "is" is not detected.
				var t = lit.Text.ToLowerInvariant();
				if (t.Contains(" was ") || t.Contains(" were ") || t.Contains(" had "))
				{
					return Tense.Past;
				}

				if (t.Contains(" is ") || t.Contains(" are ") || t.Contains(" has ") || t.Contains(" have "))
				{
					return Tense.Present;
				}
			}
		}

		return Tense.Tenseless;
	}

	/// <summary>
	/// True when the template's tense carrier contradicts the wanted tense (a present-tense
	/// template for a past fact, or the reverse). A <see cref="Tense.Tenseless"/> want or a
	/// copula-less template never conflicts.
	/// </summary>
	internal static bool TemplateTenseConflicts(Template tmpl, Tense want)
	{
		if (want == Tense.Tenseless)
		{
			return false;
		}

		var have = TemplateTense(tmpl);
		// A template with no tense carrier fits any wanted tense.
		return have != Tense.Tenseless && have != want;
	}

	/// <summary>
	/// Surface for one template slot; may be <see cref="string.Empty"/> when the referenced
	/// modifier index exceeds inline mod count. Inflection (<see cref="SlotKind.Verb"/>,
	/// <see cref="SlotKind.VerbPresent"/>) uses the <see cref="ILanguage"/> rules.
	/// </summary>
	private static string FillSlot(Slot slot, Record record, List<string> mods, Vocab vocab, ILanguage lang) => slot.Kind switch
	{
		SlotKind.Subject => RenderEntity(record.Subj.Surface, vocab, lang),
		SlotKind.Verb => lang.PastTense(record.Verb),
		SlotKind.VerbPresent => lang.TakesPluralAgreement(record.Subj.Surface) ? record.Verb : lang.PresentTenseThirdPerson(record.Verb),
		SlotKind.VerbBare => record.Verb,
		SlotKind.Object => record.Obj is null ? string.Empty : RenderObjectEntity(record.Obj.Surface, vocab, lang),
		SlotKind.Mod => slot.Index < mods.Count ? DisplayPhrase(mods[slot.Index], vocab, lang) : string.Empty,
		SlotKind.ModAll => JoinModsDedupPrep(mods.ConvertAll(m => DisplayPhrase(m, vocab, lang))),
		_ => string.Empty,
	};

	/// <summary>True when <paramref name="s"/> has an uppercase letter after its first character.</summary>
	private static bool HasInteriorCapital(string s)
	{
		for (var i = 1; i < s.Length; i++)
		{
			if (char.IsUpper(s[i]))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Capitalizes the entity's leading name word only when it is a proper name — i.e. its stored
	/// display form carries interior capitalization (a multi-letter umbrella like "BallotProposal",
	/// "WorldMap"). A lone capital is a common-word display artifact (Zork's "Leaflet") rather than a
	/// name and is left lowercase. An indefinite-article prefix leaves the result unchanged; a
	/// proper interior span keeps its display casing.
	/// </summary>
	private static string CapitalizeLeadingName(string result, ILanguage lang)
	{
		// Only a form with an uppercase letter after its first character counts as a name;
		// "Leaflet" stays as is.
		if (result.Length == 0 || !HasInteriorCapital(result))
		{
			return result;
		}

		var name = lang.StripLeadingDeterminer(result);
		// Nothing to do when the name already starts uppercase or the determiner stripped
		// everything.
		if (name.Length == 0 || !char.IsLower(name[0]))
		{
			return result;
		}

		var prefixLen = result.Length - name.Length;
		if (prefixLen > 0)
		{
			// The prefix is compared lowercased and trimmed, so "An " matches the article "an".
			var prefix = result[..prefixLen].Trim().ToLowerInvariant();
			foreach (var article in lang.IndefiniteArticleSurfaces)
			{
				if (prefix == article)
				{
					return result;
				}
			}
		}

		// Example: "the worldMap" becomes "the WorldMap"; the prefix keeps its own casing.
		return result[..prefixLen] + char.ToUpperInvariant(name[0]) + name[1..];
	}

	public static string RenderEntity(string s, Vocab vocab, ILanguage lang)
	{
		var core = lang.StripLeadingDeterminer(s);
		string rendered;
		// A whole-core vocab hit with a non-empty display wins over the per-word build.
		if (vocab.TryGetId(core.ToLowerInvariant(), out var id) && vocab.Display(id) is { Length: > 0 } disp)
		{
			rendered = disp;
		}
		else
		{
			var words = core.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			var sb = new StringBuilder();
			for (var i = 0; i < words.Length; i++)
			{
				if (i > 0)
				{
					sb.Append(' ');
				}

				sb.Append(DisplayWord(words[i], vocab));
			}

			rendered = sb.ToString();
		}

		return CapitalizeLeadingName(rendered, lang);
	}

	/// <summary>
	/// Surface for the snapshot <c>?obj</c> slot. Word-built display must inherit leading
	/// capital (same rule as <see cref="RenderEntity"/>) so object-cued templates are not
	/// lowercase mid-sentence.
	/// </summary>
	public static string RenderObjectEntity(string s, Vocab vocab, ILanguage lang)
	{
		return CapitalizeLeadingName(DisplayPhrase(s, vocab, lang), lang);
	}

	/// <summary>
	/// Display-renders a joined span: like the per-word loop in
	/// <see cref="RenderEntity"/>, but first tries the longest known vocab entry
	/// spanning ≥2 words starting at each position — so a modifier span whose
	/// individual words fragment Noun+Other (<c>wooden door</c>) still resolves at
	/// the joined phrase level and keeps its authored capitalization (<c>WOODEN
	/// DOOR</c>, not <c>wooden Door</c> — the fragment's class loser). One-word
	/// spans keep the class-aware per-word pick.
	/// </summary>
	/// <param name="phrase">A surface or joined-modifier phrase.</param>
	/// <param name="vocab">Vocab for class/display lookup.</param>
	/// <param name="lang">Language for the indefinite-phrase check; without it joined displays always win.</param>
	public static string DisplayPhrase(string phrase, Vocab vocab, ILanguage? lang = null)
	{
		var parts = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		var sb = new StringBuilder(phrase.Length);
		var i = 0;
		while (i < parts.Length)
		{
			if (sb.Length > 0)
			{
				sb.Append(' ');
			}

			var matched = false;
			// Longest span first, down to two words; one-word spans fall through to DisplayWord
			// below.
			for (var span = parts.Length - i; span >= 2; span--)
			{
				var joined = string.Join(' ', parts, i, span).ToLowerInvariant();
				if (vocab.TryGetId(joined, out var compoundId))
				{
					var disp = vocab.Display(compoundId);
					// A proper joined display ("North Temple", "Topiary Garden") is a NAME;
					// inside an indefinite NP it is a modifier span, not the name — keep
					// per-word so sense-split capitalization holds ("an old
					// tile-covered ledge" keeps Board's lowercase "tile-covered"
					// instead of joined-display's proper-casing gone one space).
					if (lang != null && HasUpper(disp) && InIndefiniteNp(parts, i, lang))
					{
						// Breaking here leaves matched false, so this position is rendered per
						// word and shorter spans are not tried.
						break;
					}

					sb.Append(disp);
					i += span;
					matched = true;
					break;
				}
			}

			if (!matched)
			{
				sb.Append(DisplayWord(parts[i], vocab));
				i++;
			}
		}

		return sb.ToString();
	}

	/// <summary>
	/// True when <paramref name="parts"/><c>[spanStart]</c> sits inside an
	/// indefinite noun phrase: an article reachable before any definite article.
	/// </summary>
	private static bool InIndefiniteNp(string[] parts, int spanStart, ILanguage lang)
	{
		// Scans backward to the phrase start; a definite article met first ends the search as not
		// indefinite.
		for (var j = spanStart - 1; j >= 0; j--)
		{
			var prior = parts[j].ToLowerInvariant();
			if (prior == lang.DefiniteArticle)
			{
				return false;
			}

			foreach (var article in lang.IndefiniteArticleSurfaces)
			{
				if (prior == article)
				{
					return true;
				}
			}
		}

		return false;
	}

	private static bool HasUpper(string s)
	{
		foreach (var c in s)
		{
			if (char.IsUpper(c))
			{
				return true;
			}
		}

		return false;
	}

	public static string DisplayWord(string w, Vocab vocab)
	{
		var lower = w.ToLowerInvariant();
		if (vocab.TryGetId(lower, out var id))
		{
			return vocab.Display(id);
		}

		return w;
	}

	public static string LowercaseFirst(string s)
	{
		var sb = new StringBuilder(s.Length);
		var done = false;
		foreach (var ch in s)
		{
			if (!done && char.IsLetter(ch))
			{
				sb.Append(char.ToLowerInvariant(ch));
				done = true;
			}
			else
			{
				sb.Append(ch);
			}
		}

		return sb.ToString();
	}

	/// <summary>
	/// Lowercases the first letter of <paramref name="s"/> unless the subject is a name. Display
	/// names (<c>Port Foozle</c>, <c>Port Foozle's egg</c>) have <see cref="OpClass.ProperNoun"/>
	/// on the first token.
	/// </summary>
	public static string LowercaseFirstUnlessProper(string s, Vocab vocab)
	{
		var trimLead = s.TrimStart();
		var parts = trimLead.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		var first = parts.Length > 0 ? parts[0] : string.Empty;
		if (first.Length == 0)
		{
			// An empty or all-space input has no first word to check.
			return LowercaseFirst(s);
		}

		// A title of the form "X of Y" / "X the Y" whose third word is capitalized is a
		// name; keep its casing.
		if (parts.Length >= 3 &&
			(string.Equals(parts[1], "of", StringComparison.OrdinalIgnoreCase) ||
			 string.Equals(
				parts[1],
				"the",
				StringComparison.OrdinalIgnoreCase)) &&
			parts[2].Length > 0 &&
			char.IsUpper(parts[2][0]))
		{
			return s;
		}

		var lower = first.ToLowerInvariant();
		// A known vocab word decides by class alone and never reaches the capital-letter test
		// below.
		if (vocab.TryGetId(lower, out var protectedId))
		{
			if (vocab.Class(protectedId) == OpClass.ProperNoun)
			{
				return s;
			}

			// Any other class ("Lord", "Forest", "Queen") is a common vocab token, not a
			// discourse-initial name — so a sentence-initial one lowercases, same as an
			// unknown lowercase word.
			return LowercaseFirst(s);
		}

		// An unknown word that is already capitalized is treated as a name and left as is.
		if (char.IsUpper(first[0]))
		{
			return s;
		}

		return LowercaseFirst(s);
	}

	private static List<string> SplitMods(string joined) =>
		joined.Length == 0 ? [] : [.. joined.Split('|')];

	/// <summary>
	/// Joins inline modifier surfaces in parse order. Adjacent forms that open with the
	/// same lexical preposition (first token) drop the duplicate so e.g.
	/// <c>on ... on ground</c> collapses to <c>on ... ground</c> without template duplication.
	/// </summary>
	public static string JoinModsDedupPrep(IReadOnlyList<string> mods)
	{
		if (mods.Count == 0)
		{
			return string.Empty;
		}

		var out_ = new List<string>(mods.Count);
		string? lastHead = null;
		foreach (var raw in mods)
		{
			var m = raw.Trim();
			// Empty modifiers are dropped and do not reset the remembered head.
			if (m.Length == 0)
			{
				continue;
			}

			var sp = m.IndexOf(' ');
			var head = sp < 0 ? m : m[..sp];
			var headKey = head.ToLowerInvariant();
			// A modifier that is only the head word ("on") is never shortened, so it is kept
			// whole.
			if (lastHead is not null && lastHead == headKey && m.Length > head.Length)
			{
				// Same lead token ("on", "of"): keep the compound remainder only.
				var rest = m[head.Length..].TrimStart();
				if (rest.Length > 0)
				{
					out_.Add(rest);
					// The head is kept after shortening, so a third modifier with the same head is
					// shortened too.
					lastHead = headKey;
					continue;
				}
			}

			out_.Add(m);
			lastHead = headKey;
		}

		return string.Join(' ', out_);
	}

	/// <summary>
	/// Collapses multi-space runs from empty slot fills to one space, removes any space
	/// <em>before</em> <c>.</c>, <c>,</c>, or <c>;</c> (so an empty modifier suffix does not
	/// leave ") ." or "John ."), drops a definite article directly followed by a secondary
	/// determiner, and capitalizes the first letter and each letter that follows a
	/// sentence terminator for multi-sentence strings.
	/// </summary>
	public static string Cleanup(string s, ILanguage lang)
	{
		var dedup = new StringBuilder(s.Length);
		var spacePending = false;
		foreach (var ch in s)
		{
			if (ch == ' ')
			{
				// Only spaces collapse here; tabs and other whitespace are left untouched.
				if (!spacePending)
				{
					spacePending = true;
					dedup.Append(ch);
				}
			}
			else
			{
				spacePending = false;
				dedup.Append(ch);
			}
		}

		// Spaces before punctuation go first so the determiner pass and capitalisation see the
		// final word boundaries.
		var t = dedup.ToString()
			.Replace(" .", ".")
			.Replace(" ,", ",")
			.Replace(" ;", ";");
		// The determiner is dropped before capitalising, so the word that now leads the sentence
		// gets the capital.
		t = CapitalizeSentenceStarts(DropDoubleDeterminer(t, lang), lang);
		return t;
	}

	/// <summary>
	/// Removes the language's definite article where a secondary determiner directly
	/// follows it. Modifier surfaces carry their own determiner head; the fill spaces join
	/// them to the definite article, which would otherwise emit doubled determiners.
	/// </summary>
	private static string DropDoubleDeterminer(string s, ILanguage lang)
	{
		// An empty definite article, or a single word, cannot hold a doubled determiner.
		if (lang.DefiniteArticle.Length == 0 || !s.Contains(' '))
		{
			return s;
		}

		var parts = s.Split(' ');
		var kept = new List<string>(parts.Length);
		for (var i = 0; i < parts.Length; i++)
		{
			// Words are compared without edge punctuation, so "the" followed by "this," still
			// drops "the".
			if (i + 1 < parts.Length
				&& string.Equals(Bare(parts[i]), lang.DefiniteArticle, StringComparison.OrdinalIgnoreCase)
				&& lang.IsSecondaryDeterminer(Bare(parts[i + 1]).ToLowerInvariant()))
			{
				continue;
			}

			kept.Add(parts[i]);
		}

		return string.Join(' ', kept);
	}

	/// <summary>Strips edge punctuation for secondary-determiner comparison.</summary>
	private static string Bare(string w)
	{
		var start = 0;
		var end = w.Length;
		while (start < end && !char.IsLetterOrDigit(w[start]))
		{
			start++;
		}

		while (end > start && !char.IsLetterOrDigit(w[end - 1]))
		{
			end--;
		}

		return w[start..end];
	}

	/// <summary>
	/// Capitalizes the first letter and the first letter after any sentence terminator of
	/// <paramref name="lang"/>, with only whitespace in between.
	/// </summary>
	public static string CapitalizeSentenceStarts(string s, ILanguage lang)
	{
		var sb = new StringBuilder(s.Length);
		var nextIsSentenceStart = true;
		foreach (var ch in s)
		{
			if (nextIsSentenceStart && char.IsLetter(ch))
			{
				sb.Append(char.ToUpperInvariant(ch));
				nextIsSentenceStart = false;
				continue;
			}

			sb.Append(ch);
			if (lang.IsSentenceTerminatorChar(ch))
			{
				nextIsSentenceStart = true;
			}
			else if (!char.IsWhiteSpace(ch))
			{
				// Whitespace keeps a pending sentence start open; any other non-letter, such as a
				// quote or digit, closes it.
				nextIsSentenceStart = false;
			}
		}

		return sb.ToString();
	}
}

/// <summary>
/// Why a candidate record contributed no sentence under a template. A record
/// <em>we cannot fully know</em> is skipped, never fragment-rendered.
/// </summary>
public abstract record RenderResult
{
	/// <summary>The record filled every referenced slot of the template.</summary>
	public sealed record Ok(string Sentence) : RenderResult;

	/// <summary>
	/// The record could not realise the template and was skipped, with a terse
	/// <see cref="Reason"/> for diagnostics.
	/// </summary>
	/// <param name="Reason">Why the record was skipped.</param>
	public sealed record Skip(SkipReason Reason) : RenderResult;
}
