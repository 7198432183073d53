namespace Brabevex.Engine.Mining;

/// <summary>
/// A miner-suggested NL↔code bridge: a documented code symbol not yet bridged.
/// <c>NlConcept</c> is the (longest matching) vocabulary term found in the
/// symbol's doc comment; <c>CodeSymbol</c> is the qualified code symbol.
/// </summary>
public sealed record BridgeCandidate(
    string NlConcept,
    string CodeSymbol,
    string SourceFile,
    int Line);
