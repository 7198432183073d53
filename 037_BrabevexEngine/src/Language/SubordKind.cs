namespace Brabevex.Engine.Language;

/// <summary>
/// Subordinator type matched against the corpus-ingested language data.
/// <see cref="Causal"/>    — English "because", etc.
/// <see cref="Temporal"/>  — English "when", etc.
/// <see cref="Concessive"/> — English "although", etc.
/// <see cref="Conditional"/> — English "if", etc.
/// <see cref="Other"/>     — matched but not in the four above.
/// <see cref="None"/>      — word isn't a subordinator.
/// </summary>
public enum SubordKind : byte
{
    /// <summary>
    /// None means the word is not a subordinator; Other means it matched but falls outside the four
    /// named kinds.
    /// </summary>
    None = 0,
    Causal = 1,
    Temporal = 2,
    Concessive = 3,
    Conditional = 4,
    Other = 5,
}
