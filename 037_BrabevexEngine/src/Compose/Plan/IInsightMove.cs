namespace Brabevex.Engine.Compose.Plan;

/// <summary>
/// A composition move that adds an insight (a contrast, a mediated connection, a
/// generalisation) beyond restating stored facts.
/// </summary>
public interface IInsightMove : ICompositionMove
{
}
