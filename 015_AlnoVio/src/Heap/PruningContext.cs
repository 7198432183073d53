using AlnoVio.Primitives;
using AlnoVio.Transactions;

namespace AlnoVio.Heap;

/// <summary>
/// Carries the commit log and the pruning horizon into a slotted page so it
/// can prune a chain it is about to write to.
/// </summary>
/// <param name="Horizon">The xid below which tuples may be pruned.</param>
/// <param name="CommitLog">The commit log used to resolve transaction states.</param>
public readonly record struct PruningContext(Xid Horizon, CommitLog CommitLog);
