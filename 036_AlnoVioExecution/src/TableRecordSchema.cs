using AlnoVio.Records;
using AlnoVio.Values;
using AlnoVio.Sql.Catalog;
using AlnoVio.Sql.Types;

namespace AlnoVio.Execution;

/// <summary>
/// Derives the engine-fixed <see cref="RecordSchema"/> for a catalog table (structured-records
/// bridge): the declared columns whose type has a typed column slot pin their path + code,
/// the rest are carried verbatim. Shared by the executor and the staged-DML path so the pinned
/// schema stays identical everywhere. Computed columns that are not persisted are not pinned,
/// so a table of only those (or none) is documentary.
/// </summary>
public static class TableRecordSchema
{
    public static RecordSchema For(CatalogTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        var pinned = new List<PinnedColumn>();
        foreach (var c in table.LayoutColumns)
        {
            // Computed columns that are not persisted have no stored value, so they never get a
            // slot; persisted ones are pinned like any other column.
            if (c.IsComputed && !c.IsPersisted)
                continue;
            // Kinds that TypeCodeOf maps to null stay unpinned and are carried verbatim.
            if (TypeCodeOf(c.Type.Kind) is { } code)
                pinned.Add(new PinnedColumn(c.Path, code, c.Type.IsNullable));
        }
        // With nothing pinned, the table gets the shared documentary schema rather than an empty
        // schema keyed by its id.
        return pinned.Count == 0 ? RecordSchema.Documentary : new RecordSchema(table.Id.Value, pinned);
    }

    private static ElvitiaTypeCode? TypeCodeOf(SqlTypeKind kind) => kind switch
    {
        SqlTypeKind.Boolean => ElvitiaTypeCode.Boolean,
        SqlTypeKind.Guid => ElvitiaTypeCode.Guid,
        SqlTypeKind.Integer => ElvitiaTypeCode.Int64,
        SqlTypeKind.Float => ElvitiaTypeCode.Double,
        SqlTypeKind.Decimal => ElvitiaTypeCode.Decimal,
        SqlTypeKind.DateTimeOffset => ElvitiaTypeCode.DateTimeOffset,
        SqlTypeKind.Binary => ElvitiaTypeCode.Binary,
        SqlTypeKind.String => ElvitiaTypeCode.Utf8,
        _ => null,
    };
}
