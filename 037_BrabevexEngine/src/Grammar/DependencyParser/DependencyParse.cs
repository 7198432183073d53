namespace Brabevex.Engine.Grammar.DependencyParser;

/// <summary>
/// A parsed sentence: per token its surface, UPOS tag, head (1-based token position,
/// 0 = ROOT) and relation label.
/// </summary>
public sealed record DependencyParse(
	IReadOnlyList<string> Tokens,
	IReadOnlyList<string> Upos,
	IReadOnlyList<int> Heads,
	IReadOnlyList<string> Relations);

/// <summary>
/// The bundled dependency-parsing pipeline: averaged-perceptron POS tagger +
/// <b>arc-eager transition-sequence parser</b> (beam-decoded), Brown clusters, and the
/// unambiguous-tag table, all shipped as embedded resources and loaded lazily on first
/// use — see <see cref="DependencyModels"/>.
/// </summary>
public static class DependencyPipeline
{
	/// <summary>The bundled models, hydrated on first use.</summary>
	private static readonly Lazy<DependencyModels> Models = new(DependencyModels.LoadBundled);

	/// <summary>
	/// Parse tokenised input into a Universal-Dependencies-style tree: POS tags, head
	/// indices, and relations per token, followed by local-context repairs.
	/// <b>Heads are 1-based positions within <paramref name="tokens"/></b>; <c>0</c> marks the
	/// root. Deterministic and offline.
	/// </summary>
	public static DependencyParse Parse(IReadOnlyList<string> tokens)
	{
		ArgumentNullException.ThrowIfNull(tokens);
		// First access loads and decompresses every model; Lazy's default mode makes that
		// thread-safe and done once.
		var m = Models.Value;
		var upos = PosTagger.Tag(tokens, m.Tagger, m.Clusters, m.Unambiguous);

		// Decode over ROOT-shifted inputs: ROOT occupies word index 0, so
		// predicted heads are 1-based (0 = ROOT, 1..n = token i).
		int n = tokens.Count, width = n + 1;
		// Arrays are one longer than the input so index 0 can hold the ROOT sentinel, e.g. 3
		// tokens give width 4.
		var words = new string[width];
		var tags = new string[width];
		words[0] = "<root>";
		tags[0] = "ROOT";
		for (int i = 0; i < n; i++)
		{
			// The parser sees lower-cased words, while the tagger above got the original casing.
			words[i + 1] = tokens[i].ToLowerInvariant();
			tags[i + 1] = upos[i];
		}
		var (headsIn, labels) = ArcEagerParser.Decode(
			words, tags, m.Parser, m.Clusters, m.Actions, DependencyModels.Beam);

		// Local-context repairs of the decoded heads and relations — see ParseRepair.
		ParseRepair.Apply(tokens, upos, headsIn, labels);

		return new DependencyParse(
			Tokens: tokens,
			Upos: upos,
			Heads: headsIn,
			Relations: labels);
	}
}
