namespace Brabevex.Engine.Grammar.DependencyParser;

/// <summary>
/// A participant noun: its head word and the word indexes of its nominal modifiers (with their
/// case marker), adjectival modifiers and appositions.
/// </summary>
internal sealed class EntityFrame
{
    public int Head { get; init; }
    public List<(int Index, string? Prep)> Nmods { get; } = new();
    public List<int> Amods { get; } = new();
    public List<int> Appositions { get; } = new();
}
