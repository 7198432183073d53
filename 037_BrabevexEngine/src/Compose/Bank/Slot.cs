namespace Brabevex.Engine.Compose.Bank;

/// <summary>
/// A placeholder in a bank <see cref="Template"/>, filled from a record at render time —
/// inflection and slot order are computed then, not pre-baked into template text.
/// </summary>
/// <param name="Kind">The slot class to fill.</param>
/// <param name="Index">
/// For <see cref="SlotKind.Mod"/> only: insertion-order index into the record's
/// pipe-separated <c>Modifier</c> list.
/// </param>
public readonly record struct Slot(SlotKind Kind, byte Index = 0)
{
	/// <summary>The record's subject surface.</summary>
	public static Slot Subject => new(SlotKind.Subject);

	/// <summary>
	/// The record's verb, past-tensed from the dictionary base surface (<c>take</c> →
	/// <c>took</c>).
	/// </summary>
	public static Slot Verb => new(SlotKind.Verb);

	/// <summary>
	/// The record's verb, present-tensed (<c>take</c> → <c>takes</c>) for a present-tense
	/// template.
	/// </summary>
	public static Slot VerbPresent => new(SlotKind.VerbPresent);

	/// <summary>The record's verb surface verbatim, no inflection.</summary>
	public static Slot VerbBare => new(SlotKind.VerbBare);

	/// <summary>The record's object surface; empty for an intransitive record.</summary>
	public static Slot Object => new(SlotKind.Object);

	/// <summary>
	/// Every inline modifier in record order with one space between surfaces; no comma.
	/// Adjacent members whose surface opens with the same preposition are collapsed to one
	/// occurrence.
	/// </summary>
	public static Slot ModAll => new(SlotKind.ModAll);

	/// <summary>
	/// The modifier surface at insertion-order <paramref name="index"/> in the record's
	/// <c>Modifier</c> list, filled inline.
	/// </summary>
	/// <param name="index">Zero-based insertion-order position.</param>
	public static Slot Mod(byte index) => new(SlotKind.Mod, index);
}
