using System.IO.Compression;
using System.Reflection;

namespace Brabevex.Engine.Grammar.DependencyParser;

/// <summary>
/// The bundled dependency-parsing models: averaged-perceptron tagger and arc-eager parser,
/// Brown clusters, and the unambiguous-tag table, all loaded from embedded resources.
/// <para>
/// Resources whose name ends in <c>.br</c> are Brotli-compressed. The two perceptron models
/// ship as ordered <c>.br</c> shards that are joined before decompression.
/// </para>
/// </summary>
internal sealed class DependencyModels
{
	/// <summary>Beam width of the arc-eager decoder.</summary>
	public const int Beam = 12;

	public required PerceptronModel Parser { get; init; }
	public required PerceptronModel Tagger { get; init; }
	public required BrownClusters Clusters { get; init; }
	public required IReadOnlyDictionary<string, string> Unambiguous { get; init; }
	public required ArcEagerParser.Actions Actions { get; init; }

	/// <summary>
	/// The parser is loaded first because the action table is built from it.
	/// </summary>
	public static DependencyModels LoadBundled()
	{
		var asm = typeof(DependencyModels).Assembly;
		PerceptronModel parser = PerceptronModel.Load(OpenSharded(asm, "data.parser.shard"));
		return new DependencyModels
		{
			Parser = parser,
			Tagger = PerceptronModel.Load(OpenSharded(asm, "data.tagger.shard")),
			Clusters = BrownClusters.Load(Open(asm, "data.clusters.txt.br")),
			Unambiguous = LoadUnambiguous(Open(asm, "data.tagger-unamb.tsv")),
			Actions = new ArcEagerParser.Actions(parser),
		};
	}

	/// <summary>
	/// Open an embedded resource by name suffix, decompressing Brotli (<c>.br</c>) lazily.
	/// </summary>
	private static Stream Open(Assembly asm, string suffix)
	{
		// The first resource whose name ends with the suffix wins, so suffixes must be unique
		// among the resources.
		var name = asm.GetManifestResourceNames()
			.FirstOrDefault(n => n.EndsWith(suffix, StringComparison.Ordinal))
			?? throw new InvalidOperationException($"missing embedded resource ending '{suffix}'");
		var stream = asm.GetManifestResourceStream(name)
			?? throw new InvalidOperationException($"could not open embedded resource '{name}'");
		// The BrotliStream owns the resource stream, so disposing the returned stream closes both.
		return name.EndsWith(".br", StringComparison.Ordinal)
			? new BrotliStream(stream, CompressionMode.Decompress)
			: stream;
	}

	/// <summary>
	/// Open a sharded model: every <c>.br</c> resource whose name contains
	/// <paramref name="marker"/>, in ordinal name order.
	/// </summary>
	/// <remarks>
	/// The shards are one Brotli stream split into parts, so they are concatenated into an
	/// in-memory buffer first and decoded by a single <see cref="BrotliStream"/>.
	/// </remarks>
	private static Stream OpenSharded(Assembly asm, string marker)
	{
		// Ordinal name order fixes the shard order, so shard names must sort in their intended
		// sequence, e.g. with zero-padded numbers.
		var names = asm.GetManifestResourceNames()
			.Where(n => n.Contains(marker, StringComparison.Ordinal) && n.EndsWith(".br", StringComparison.Ordinal))
			.OrderBy(n => n, StringComparer.Ordinal)
			.ToList();
		if (names.Count == 0)
			throw new InvalidOperationException($"no embedded shards for '{marker}'");
		// The whole compressed model is held in memory, since Brotli cannot be fed from separate
		// streams.
		var buffer = new MemoryStream();
		foreach (var n in names)
			using (var s = asm.GetManifestResourceStream(n)
				?? throw new InvalidOperationException($"could not open embedded resource '{n}'"))
				s.CopyTo(buffer);
		// Rewind after the copy, or decompression would start at the end and read nothing.
		buffer.Position = 0;
		return new BrotliStream(buffer, CompressionMode.Decompress);
	}

	/// <summary>The unambiguous-tag table (TSV: word&lt;TAB&gt;TAG).</summary>
	private static Dictionary<string, string> LoadUnambiguous(Stream stream)
	{
		var d = new Dictionary<string, string>();
		using var r = new StreamReader(stream);
		string? line;
		while ((line = r.ReadLine()) != null)
		{
			var tab = line.IndexOf('\t');
			// A tab at position 0 (empty word) or no tab skips the line; a later duplicate word
			// overwrites the earlier tag.
			if (tab > 0) d[line[..tab]] = line[(tab + 1)..];
		}
		return d;
	}
}
