/*
 * Applies savepoint statements to an ElvitiaTransaction: it creates a savepoint, rolls back to one
 * or releases one.
 */
using System.Data.Common;
using AlnoVio.Transactions;

namespace AlnoVio.Execution.Ado;

/// <summary>Applies savepoint-scoped control statements to a transaction; the other controls must go through the connection.</summary>
internal static class ElvitiaTransactionControl
{
    internal static void Apply(ElvitiaTransaction transaction, TransactionControl control)
    {
        switch (control.Kind)
        {
            case TransactionControlKind.Savepoint:
                transaction.Savepoint(control.Savepoint!);
                return;
            // A Rollback without a savepoint name misses this case and reaches the throw below.
            case TransactionControlKind.Rollback when control.Savepoint != null:
                transaction.RollbackTo(control.Savepoint);
                return;
            case TransactionControlKind.Release:
                transaction.ReleaseSavepoint(control.Savepoint!);
                return;
        }

        // Every other kind, including a plain rollback, ends here.
        throw new NotSupportedException($"{control.Kind} through ADO must use the connection's BeginTransaction/Commit path");
    }
}
