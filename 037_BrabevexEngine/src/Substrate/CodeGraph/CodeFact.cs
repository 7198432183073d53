namespace Brabevex.Engine.Substrate.CodeGraph;

/// <summary>
/// A code-substrate fact: a typed relation between two named code symbols, with the source-text span
/// that proves it ("NDBA §10 — the boundary between names, descriptions, and proof"). Symbol-tier
/// and relational-tier facts are the off-hot-path oracle (NDBA §11) — shape stays in code, bodies
/// move out.
/// </summary>
/// <param name="Subject">The symbol whose body holds the relation site (a method qualified name, e.g. <c>Foo.Bar</c>).</param>
/// <param name="Relation">The typed relation ("Calls", "References", "Inherits", …).</param>
/// <param name="Object">What it relates to — usually a typed identifier text like <c>ClassName.Method</c> (intentionally lossy: receiver types not tracked).</param>
/// <param name="SourceFile">Repo-relative path of the .cs file the fact came from.</param>
/// <param name="StartLine">1-based inclusive line where the relation site starts.</param>
/// <param name="EndLine">1-based inclusive line where the relation site ends (multi-line expressions span lines).</param>
/// <param name="SourceKind">Where this fact came from — heuristics on the same parse, or a much-more-accurate Roslyn pass.</param>
/// <param name="ContentHash">Hash of the indexed file's bytes at index-time — the cheap "is this fact stale?" guard for incremental rebuild (differs from the current on-disk file hash ⇒ re-extract that file).</param>
public sealed record CodeFact
{
	/// <summary>
	/// Subject and Object are keyed with ordinal, case-sensitive comparison in the store, so
	/// "Foo.Bar" and "foo.bar" index as different symbols.
	/// </summary>
	public required string Subject { get; init; }
	public required CodeRelation Relation { get; init; }
	public required string Object { get; init; }
	public required string SourceFile { get; init; }
	/// <summary>
	/// Not validated here; a default-constructed fact carries 0 for both lines, which falls outside
	/// the 1-based range the documentation promises.
	/// </summary>
	public int StartLine { get; init; }
	public int EndLine { get; init; }
	public CodeSourceKind SourceKind { get; init; }
	/// <summary>
	/// Expected to be the same on every fact from one parse of one file, because
	/// Store.TryGetSourceFileHash reads only the first matching fact.
	/// </summary>
	public ulong ContentHash { get; init; }

	/// <summary>
	/// Only the start line is rendered, so a fact spanning lines 10–14 shows as "File.cs:10".
	/// </summary>
	public string Render() => $"{Subject} [{Relation}] {Object} @ {SourceFile}:{StartLine}";
}
