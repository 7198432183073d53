using AlnoVio.Security;
using AlnoVio.Transactions;

namespace AlnoVio.Execution;

/// <summary>
/// The per-execution context an operator is rebound to: the transaction, the access
/// token and the evaluator a plan instance runs under.
/// </summary>
public readonly record struct PlanBinding(
    ElvitiaTransaction Transaction,
    AccessToken Token,
    ExpressionEvaluator Evaluator);
