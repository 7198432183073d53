namespace AlnoVio.Execution;

/// <summary>
/// The header of a table export. It holds the table and schema names, the columns, the row
/// count, the time the export was taken, the member paths, the DDL statements and,
/// optionally, the permissions.
/// </summary>
public readonly record struct TableExportHeader(
    string Table,
    string Schema,
    IReadOnlyList<(string Name, string Type)> Columns,
    long Rows,
    long TakenAtTicks,
    IReadOnlyList<string> Paths,
    IReadOnlyList<string> Ddl,
    IReadOnlyList<(string Principal, long Privileges, bool IsDeny)>? Permissions = null);
