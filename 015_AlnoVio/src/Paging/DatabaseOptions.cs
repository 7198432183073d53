using AlnoVio.Primitives;
using AlnoVio.Transactions;

namespace AlnoVio.Paging;

/// <summary>
/// How a database instance is shaped at initialization: <see cref="DatabaseId"/> names the
/// instance; <see cref="PageSize"/> and <see cref="MapLayout"/> fix its page geometry.
/// Immutable.
/// </summary>
public readonly record struct DatabaseOptions(
    Guid DatabaseId,
    int PageSize,
    TransactionMaps.Layout MapLayout);
