namespace Brabevex.Engine.Compose.Bank;

/// <summary>Tense a materialized clause is realized in.</summary>
internal enum Tense
{
    /// <summary>
    /// Tenseless is the explicit value for a clause realized with no tense marking.
    /// </summary>
    Present = 0,
    Past = 1,
    Tenseless = 2,
}
