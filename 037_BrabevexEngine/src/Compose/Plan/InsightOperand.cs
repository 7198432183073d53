namespace Brabevex.Engine.Compose.Plan;

/// <summary>
/// One insight operand — a role and the surface at that role.
/// </summary>
/// <param name="Role">Role-name string, e.g. <c>"logic-code-switch"</c>.</param>
/// <param name="Surface">Resolved substrate text for the role; unresolved operands carry the rejected token.</param>
public sealed record InsightOperand(string Role, string Surface);
