namespace Brabevex.Engine.Grammar.DependencyParser;

/// <summary>
/// A predicate: its head word, the verb surface ("" for a copular or nominal predicate), and the
/// word indexes of its subjects, objects, copular complements and prepositional obliques.
/// </summary>
internal sealed class EventFrame
{
    public int Head { get; init; }
    public string Verb { get; set; } = string.Empty;
    public bool IsCopula { get; set; }

    /// <summary>The noun a relative clause modifies, standing in for a relative pronoun subject.</summary>
    public int? Antecedent { get; set; }

    public List<int> Subjects { get; } = new();
    public List<int> Objects { get; } = new();
    public List<int> Complements { get; } = new();

    /// <summary>Oblique dependents with their case marker (null when none).</summary>
    public List<(int Index, string? Prep)> Obliques { get; } = new();
}
