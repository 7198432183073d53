namespace Brabevex.Engine.Compose.Plan;

/// <summary>
/// One analyst-emitted insight, as plain propositional data: the move that
/// emitted it, its display sentence, and the KG operands behind it.
/// </summary>
/// <param name="Move">Registered name of the insight move that emitted this claim.</param>
/// <param name="Sentence">Rendered display sentence for the claim.</param>
/// <param name="Operands">Grounded KG operands behind the claim.</param>
public sealed record InsightClaim(string Move, string Sentence, IReadOnlyList<InsightOperand> Operands);
