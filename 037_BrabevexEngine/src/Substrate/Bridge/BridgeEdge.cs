namespace Brabevex.Engine.Substrate.Bridge;

/// <summary>A bridge edge — the joint between an NL concept ("debug", "unknown", "7 total", "p99") and a code-substrate subject (a symbol the runtime tier references) and/or a tool id (something the ToolRegistry can dispatch). Closes the NL↔Code and NL↔Tool joints NDBA §1 names: "every one of the 4 joints closes through U."</summary>
/// <remarks>Distinct from <see cref="CodeGraph.CodeFact"/>: facts are within-substrate (symbol↔symbol); bridge edges are cross-substrate (concept↔symbol, concept↔tool).</remarks>
public sealed record BridgeEdge
{
	/// <summary>
	/// This is the only required field. CodeSymbol and ToolId may both be null, and the store still
	/// accepts such an edge.
	/// </summary>
	public required string NlConcept { get; init; }
	public string? CodeSymbol { get; init; }
	public string? ToolId { get; init; }
	public BridgeSourceKind SourceKind { get; init; }
	public string? SourceUrl { get; init; }

	public string Render() => $"{NlConcept} → symbol={CodeSymbol ?? "-"}, tool={ToolId ?? "-"}";
}
