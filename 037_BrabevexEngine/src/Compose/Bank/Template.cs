namespace Brabevex.Engine.Compose.Bank;

/// <summary>
/// A rendering of a <see cref="Shape.Shape"/>: an ordered sequence of <see cref="Part"/>s — literal
/// function-word frame text and <see cref="Slot"/> placeholders — filled from a record at render time
/// via <see cref="BankRender.Render"/> (inflection, case, and slot order are render-time).
/// </summary>
public sealed class Template
{
	/// <summary>The literal/slot parts, in render order.</summary>
	public IReadOnlyList<Part> Parts { get; }

	/// <summary>Initializes a template from its <paramref name="parts"/>.</summary>
	public Template(IReadOnlyList<Part> parts)
	{
		ArgumentNullException.ThrowIfNull(parts);
		Parts = parts;
	}

	/// <summary>
	/// Builds a template from a mixed sequence of strings (literal text, may contain spaces)
	/// and <see cref="Slot"/> values, e.g. <c>Build("The ", Slot.Subject, " ", Slot.Verb)</c>.
	/// </summary>
	public static Template Build(params object[] parts)
	{
		ArgumentNullException.ThrowIfNull(parts);
		var list = new List<Part>(parts.Length);
		foreach (var p in parts)
		{
			switch (p)
			{
				case string s:
					list.Add(new Part.Literal(s));
					break;
				case Slot slot:
					list.Add(new Part.SlotPart(slot));
					break;
				default:
					// The list is built in argument order, which is the render order.
					throw new ArgumentException($"Unsupported template part type: {p.GetType()}", nameof(parts));
			}
		}

		return new Template(list);
	}
}
