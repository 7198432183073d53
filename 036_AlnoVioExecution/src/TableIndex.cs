using AlnoVio.Indexing;
using AlnoVio.Sql.Catalog;

namespace AlnoVio.Execution;

/// <summary>
/// <para>
/// <b>One index of a table: its entry in the catalog, naming its columns, and its
/// <see cref="PathIndex"/> over those columns' paths.</b>
/// </para>
/// </summary>
/// <param name="Definition"><para>The index's entry in the catalog.</para></param>
/// <param name="Index"><para>The <see cref="PathIndex"/> over <paramref name="Definition"/>'s columns' paths.</para></param>
/// <remarks>
/// <para>
/// <b>A pair rather than the catalog's entry alone.</b> The entry describes the index; the tree is what is
/// maintained and searched. They are handed out together so that nothing which uses an index has to go and look the
/// tree up again.
/// </para>
/// </remarks>
public readonly record struct TableIndex(CatalogIndex Definition, PathIndex Index);
