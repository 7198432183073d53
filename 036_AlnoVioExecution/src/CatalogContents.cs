using AlnoVio.Sql.Catalog;

namespace AlnoVio.Execution;

/// <summary>
/// A committed catalogue's contents as <see cref="CatalogStore.Load" />
/// reads them: the committed path table, the object entries, the
/// committed row-access permission rules, and the schema names.
/// </summary>
public sealed record CatalogContents(
    IReadOnlyList<string> Paths,
    IReadOnlyList<CatalogEntry> Entries,
    IReadOnlyList<AccessRule> Permissions,
    IReadOnlyList<string> Schemas);
