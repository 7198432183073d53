using AlnoVio.Sql.Binding;

namespace AlnoVio.Execution;

/// <summary>
/// One named CHECK constraint - its name and its bound condition.
/// </summary>
public sealed record BoundCheck(string Name, BoundExpression Condition);
