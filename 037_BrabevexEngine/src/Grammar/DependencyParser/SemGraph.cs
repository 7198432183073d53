namespace Brabevex.Engine.Grammar.DependencyParser;

/// <summary>
/// Predicate and participant frames of one parsed sentence, keyed by the 1-based word index of
/// each frame's head (built by <see cref="SemanticComposer"/>, read by <see cref="SemanticReader"/>).
/// </summary>
internal sealed class SemGraph
{
    public Dictionary<int, EntityFrame> Entities { get; } = new();
    public Dictionary<int, EventFrame> Events { get; } = new();
}
