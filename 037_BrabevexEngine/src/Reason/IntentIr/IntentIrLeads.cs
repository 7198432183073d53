using Brabevex.Engine.Language;

namespace Brabevex.Engine.Reason.IntentIr;

/// <summary>
/// Prompt-shape leads for Layer 0 seeds — where/who/what questions, no term lists.
/// </summary>
public static class IntentIrLeads
{
	/// <summary>
	/// True when the first word is a place WH-word or contraction (e.g. where's).
	/// </summary>
	public static bool IsWhereLead(ILanguage lang, string prompt)
	{
		ArgumentNullException.ThrowIfNull(lang);
		ArgumentNullException.ThrowIfNull(prompt);

		// Empty or terminator-only prompts, and prompts whose first sentence piece has no words,
		// are never where-leads.
		if (!TryFirstWord(lang, prompt, out var first, out _))
		{
			return false;
		}

		if (lang.IsPlaceInterrogative(first))
		{
			return true;
		}

		return IsPlaceContraction(lang, first);
	}

	/// <summary>
	/// True when a person/identity question lead is followed by a copula or
	/// polar/modal aux, so an identity fact structure dominates.
	/// </summary>
	public static bool IsWhoOrWhatLead(ILanguage lang, string prompt)
	{
		ArgumentNullException.ThrowIfNull(lang);
		ArgumentNullException.ThrowIfNull(prompt);

		if (!TryFirstWord(lang, prompt, out var first, out var words))
		{
			return false;
		}

		// A contraction such as "who's" decides alone: it is a lead only when the clitic fuses a
		// copula or auxiliary, and the second word is never consulted.
		if (TryInterrogativeContraction(lang, first, out var bare, out var fusedCopula)
			&& (lang.IsIdentityInterrogative(bare) || lang.IsPersonInterrogative(bare)))
		{
			return fusedCopula;
		}

		const int leadWords = 2;
		if (words.Count < leadWords)
		{
			return false;
		}
		var second = Normalize(words[1]);

		// "what if" opens a hypothetical, not an identity question, so it is rejected before the
		// copula check.
		if (lang.IsIdentityInterrogative(first) && string.Equals(second, "if", StringComparison.Ordinal))
		{
			return false;
		}

		var person = lang.IsPersonInterrogative(first);
		var identity = lang.IsIdentityInterrogative(first);
		if (!person && !identity)
		{
			return false;
		}

		// The second word must be a copula, polar or modal auxiliary; "who said" therefore fails
		// while "who is" and "what can" pass.
		return lang.IsCopulaForm(second)
			|| lang.IsPolarYesNoAux(second)
			|| lang.IsModalAux(second);
	}

	private static bool TryFirstWord(
		ILanguage lang,
		string prompt,
		out string first,
		out System.Collections.Generic.IReadOnlyList<string> words)
	{
		first = "";
		words = Array.Empty<string>();

		// Terminators are trimmed both from the whole prompt and from the lead piece, so "Where?"
		// still yields the word "where".
		var trimmed = lang.TrimSentenceTerminators(prompt.Trim());
		if (trimmed.Length == 0)
		{
			return false;
		}

		var pieces = IntentIrBuilder.SentencePieces(lang, trimmed);
		// Only the first sentence piece is inspected; if splitting yields nothing, the trimmed
		// prompt stands in as the lead.
		var lead = pieces.Count > 0 ? pieces[0] : trimmed;
		words = lang.SplitWords(lang.TrimSentenceTerminators(lead));
		if (words.Count == 0)
		{
			return false;
		}

		first = Normalize(words[0]);
		return first.Length > 0;
	}

	private static string Normalize(string word)
	{
		// Lower-casing here means language checks receive lower-case words, with trailing
		// punctuation such as "who?," already stripped.
		return word.ToLowerInvariant().TrimEnd('?', '!', '.', ',');
	}

	private static bool IsPlaceContraction(ILanguage lang, string first)
	{
		return TryInterrogativeContraction(lang, first, out var bare, out _) && lang.IsPlaceInterrogative(bare);
	}

	/// <summary>
	/// Splits an interrogative contraction such as "where's" into its bare question head
	/// ("where") and whether the clitic fuses a copula or polar auxiliary; a bare "'s"
	/// counts as the copula.
	/// </summary>
	private static bool TryInterrogativeContraction(
		ILanguage lang,
		string first,
		out string head,
		out bool fusedCopula)
	{
		head = first;
		fusedCopula = false;

		var apostrophe = first.IndexOf('\'', StringComparison.Ordinal);
		// An apostrophe at index 0 leaves no head, so a leading quote is not treated as a
		// contraction.
		if (apostrophe <= 0)
		{
			return false;
		}

		head = first[..apostrophe];
		var clitic = first[(apostrophe + 1)..];
		// "s" is listed separately because a lone clitic "s" may not be a copula form in the
		// language tables.
		fusedCopula = clitic is "s" or "S" || lang.IsCopulaForm(clitic) || lang.IsPolarYesNoAux(clitic);
		return true;
	}
}
