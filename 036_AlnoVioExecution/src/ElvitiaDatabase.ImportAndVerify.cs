using AlnoVio.Buffers;
using AlnoVio.Paging;
using AlnoVio.Primitives;
using AlnoVio.Sql.Catalog;
using AlnoVio.Storage;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace AlnoVio.Execution;

public sealed partial class ElvitiaDatabase : IAsyncDisposable
{
    /// <summary>
    /// Rebuild a table from a table export, and return the number of rows it inserted.
    /// </summary>
    /// <remarks>
    /// The export is rebuilt into <paramref name="into"/>, or into the table it was taken
    /// from when <paramref name="into"/> is not given.
    ///
    /// A table that does not exist is built from the DDL the export carries, and the export's
    /// denials are then carried onto it. The columns the export names are matched against the
    /// table's own, by name and spelled type, and an export that does not match raises before
    /// any row is written. Every row goes in within one transaction, which commits at the end
    /// or not at all.
    ///
    /// A <c>[ElvitiaPath]</c> column's rows are re-interned into the importing database's own
    /// catalogue by their text.
    /// </remarks>
    public async ValueTask<long> ImportTableAsync(
        IStorageEnvironment source,
        string name,
        string? into = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(name);

        IStorageDevice device = await source.OpenAsync(
            name,
            StorageOpenMode.OpenExisting,
            cancellationToken).ConfigureAwait(false);

        await using var reader = new TableExport.Reader(device);
        TableExportHeader header = await reader.StartAsync(cancellationToken).ConfigureAwait(false);
        string target = into ?? header.Table;

        bool built = false;
        if (Catalog.Objects.OfType<CatalogTable>().FirstOrDefault(
            t => string.Equals(((CatalogObject)t).Name, target, StringComparison.Ordinal)) == null)
        {
            // No DDL means nothing to rebuild the table from, and raising before the first byte
            // of a row is written leaves the import nothing to roll back.
            if (header.Ddl is not { Count: > 0 })
            {
                throw new InvalidOperationException(
                    $"there is no table called '{target}' to import into, and the export carries no " +
                    $"schema to build one from");
            }

            foreach (string statement in header.Ddl)
            {
                Execute(into == null ? statement : Retarget(statement, target));
            }

            built = true;
        }

        CatalogTable table = Catalog.Objects.OfType<CatalogTable>().First(
            t => string.Equals(((CatalogObject)t).Name, target, StringComparison.Ordinal));

        if (built)
        {
            CarryDenialsOnto(table, header);
        }

        foreach ((string column, string type) in header.Columns)
        {
            if (!table.TryGetColumn(column, out CatalogColumn found))
            {
                throw new InvalidOperationException(
                    $"'{target}' has no column called '{column}', which the export carries; nothing was " +
                    $"written");
            }

            if (!string.Equals(found.Type.Kind.ToString(), type, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"'{column}' is {found.Type.Kind} here and {type} in the export; nothing was written");
            }
        }

        PathId[] interned = header.Paths.Select(Catalog.Paths.Intern).ToArray();

        var statementText =
            "INSERT INTO " + Quote(table.Name) +
            " (" + string.Join(", ", header.Columns.Select(column => Quote(column.Item1))) + ") VALUES (" +
            string.Join(", ", header.Columns.Select((_, i) => "@p" + i)) + ")";

        ElvitiaTransaction transaction = Transactions.BeginTransaction(ElvitiaIsolationLevel.ReadCommitted, false);

        using (transaction)
        {
            long imported = 0;
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false) is { } record)
            {
                IReadOnlyList<ElvitiaValue> values = record.AsArray;
                if (values.Count != header.Columns.Count)
                {
                    throw new InvalidDataException(
                        $"a row carries {values.Count} value(s) where the header names {header.Columns.Count} " +
                        $"column(s); the export is inconsistent with itself");
                }

                var parameters = new Dictionary<string, ElvitiaValue>(values.Count, StringComparer.Ordinal);
                for (int i = 0; i < values.Count; i++)
                {
                    parameters[$"@p{i}"] = TableExport.Rekey(values[i], id => interned[(int)id.Value - 1]);
                }

                Engine.Execute(statementText, transaction, parameters);

                imported++;
            }

            transaction.Commit();
            return imported;
        }
    }

    /// <summary>
    /// Check the structure of every page a store holds, and report what was wrong with it
    /// as data rather than raising.
    /// </summary>
    /// <remarks>
    /// Reads every page after the first once: pages never initialised are counted rather
    /// than checked, every other page's header is validated, and data pages also have their
    /// slotted layout validated. A page the device cannot read is reported as a problem.
    /// </remarks>
    public async ValueTask<VerificationReport> VerifyAsync(
        int maximumProblems = 100,
        CancellationToken cancellationToken = default)
    {
        long count = 0;
        long uninitialized = 0;
        var problems = new List<string>();
        long pages = await _dataDevice.GetLengthAsync(cancellationToken).ConfigureAwait(false)
            / Geometry.PageSize;
        for (uint number = 1; number < pages; number++)
        {
            var page = new PageId(number);
            try
            {
                using PageRef at = _pool.Fix(page, PageLatchMode.Read, BufferAccessStrategy.BulkRead);
                count++;

                var header = new PageHeader(at.Bytes);
                if (header.PageType == PageType.Uninitialised)
                {
                    uninitialized++;
                    continue;
                }

                if (!header.Validate(page, out string? reason))
                {
                    problems.Add($"page {number}: {reason}");
                    continue;
                }

                if (header.PageType == PageType.Heap && !new SlottedPage(at.Bytes).Validate(out reason))
                {
                    problems.Add($"page {number}: {reason}");
                }
            }
            catch (StorageDeviceException exception)
            {
                problems.Add($"page {number}: {exception.Message}");
            }
        }

        return new VerificationReport(count, uninitialized, problems);
    }

    private enum ProcedureFlow
    {
        Fallthrough,
        Returned,
        Break,
        Continue,
    }

}
