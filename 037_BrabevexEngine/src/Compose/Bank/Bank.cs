namespace Brabevex.Engine.Compose.Bank;

using Brabevex.Engine.Compose.Shape;

/// <summary>
/// Template inventory, indexed by the surface shape each variant realises. Each shape carries a
/// list of variants; new grammar forms add variants rather than forking the shape. Insertion
/// order is the registration order, so <see cref="Pick"/> is deterministic.
/// </summary>
public sealed class Bank
{
	private readonly Dictionary<Shape, List<Template>> _byShape = new();

	public IReadOnlyDictionary<Shape, List<Template>> ByShape => _byShape;

	public static Bank Empty() => new();

	public void Add(Shape shape, Template template)
	{
		ArgumentNullException.ThrowIfNull(template);
		if (!_byShape.TryGetValue(shape, out var list))
		{
			// The list is created on first Add only, so a shape present in the map always has at
			// least one variant.
			list = [];
			_byShape[shape] = list;
		}

		list.Add(template);
	}

	/// <summary>
	/// Selects one of the registered variants for <paramref name="shape"/> by <paramref name="index"/>
	/// (wrapping modulo the variant count) — the caller supplies an index (e.g. rotation), so no
	/// randomness lives here. Null when the shape has no variants.
	/// </summary>
	public Template? Pick(Shape shape, int index)
	{
		if (!_byShape.TryGetValue(shape, out var list) || list.Count == 0)
		{
			return null;
		}

		// A negative index yields a negative remainder and throws; callers must pass a
		// non-negative index. Example: 7 variants, index 9 picks list[2].
		return list[index % list.Count];
	}

	public int VariantsFor(Shape shape) => _byShape.TryGetValue(shape, out var list) ? list.Count : 0;

	public int TotalTemplates => _byShape.Values.Sum(v => v.Count);
	public int TotalShapes => _byShape.Count;
}
