namespace Brabevex.Engine.Compose.Bank;

/// <summary>A fragment of a <see cref="Template"/>: literal text or a <see cref="BankRender"/> slot.</summary>
public abstract record Part
{
	/// <summary>Literal function-word frame text, emitted verbatim by <see cref="BankRender"/>.</summary>
	public sealed record Literal(string Text) : Part;

	/// <summary>A render-time slot filled from a record: <see cref="Brabevex.Engine.Compose.Bank.Slot"/>.</summary>
	public sealed record SlotPart(Slot Slot) : Part;
}
