/*
 * Thin helpers that run SQL text against an ElvitiaDatabase and build its parameter values. The
 * overloads without a transaction either pass the text to the database directly or open, use and
 * dispose a transaction of their own on each call. The overloads that take an ElvitiaTransaction
 * run inside the caller's transaction and leave committing to the caller. P, Str and Int assemble
 * the parameter dictionaries that the other overloads consume.
 */
using AlnoVio.Execution;
using AlnoVio.Transactions;
using AlnoVio.Values;

namespace Elvitia.Mail.Store;

public static class MailSql
{
    // ------------------------------------------------------------------
    // Convenience for the common single-statement path. Each call runs in
    // its own transaction.
    // ------------------------------------------------------------------

    public static QueryResult Exec(ElvitiaDatabase db, string sql)
    {
        ArgumentNullException.ThrowIfNull(db);
        return db.Execute(sql);
    }

    /// <summary>
    /// Opens a transaction with false, runs the statement, then commits; if Execute throws, Commit
    /// is skipped and the using declaration disposes the uncommitted transaction.
    /// </summary>
    public static QueryResult Exec(
        ElvitiaDatabase db,
        string sql,
        IReadOnlyDictionary<string, ElvitiaValue> parameters)
    {
        ArgumentNullException.ThrowIfNull(db);

        using var tx = db.BeginTransaction(false);
        var r = db.Engine.Execute(sql, tx, parameters);
        tx.Commit();

        return r;
    }

    public static QueryResult Query(ElvitiaDatabase db, string sql)
    {
        ArgumentNullException.ThrowIfNull(db);
        return db.Query(sql);
    }

    public static QueryResult Query(
        ElvitiaDatabase db,
        string sql,
        IReadOnlyDictionary<string, ElvitiaValue> parameters)
    {
        ArgumentNullException.ThrowIfNull(db);

        // Opens the transaction with true, unlike Exec, and returns without calling Commit; the
        // using declaration disposes it as the method returns.
        using var tx = db.BeginTransaction(true);
        return db.Engine.Execute(sql, tx, parameters);
    }

    /// <summary>First column of the first row as text; null when empty.</summary>
    public static string? ScalarText(ElvitiaDatabase db, string sql)
    {
        var qr = Query(db, sql);
        // No rows, or a first row with no columns, yields null; a null-like first cell also yields
        // null.
        if (qr.Rows.Count == 0 || qr.Rows[0].Length == 0)
            return null;

        var v = qr.Rows[0][0];
        return v.IsNullLike ? null : v.AsString;
    }

    /// <summary>First column of the first row as an integer; the default when empty.</summary>
    public static long ScalarInt64(ElvitiaDatabase db, string sql, long defaultValue = 0)
    {
        var qr = Query(db, sql);
        if (qr.Rows.Count == 0 || qr.Rows[0].Length == 0)
            return defaultValue;

        var v = qr.Rows[0][0];

        // Int64 cells are returned as they are, and text cells are parsed with the invariant
        // culture, so "42" gives 42, while "4x" or a cell of any other type falls back to
        // defaultValue.
        return v.TypeCode switch
        {
            ElvitiaTypeCode.Int64 => v.AsInt64,
            ElvitiaTypeCode.Utf8
                when long.TryParse(v.AsString,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out long parsed) => parsed,
            _ => defaultValue
        };
    }

    // ------------------------------------------------------------------
    // Parameter helpers.
    // ------------------------------------------------------------------

    public static Dictionary<string, ElvitiaValue> P(
        params (string Name, ElvitiaValue Value)[] pairs)
    {
        // Names compare ordinally, so case matters; a repeated name keeps the last pair's value,
        // e.g. two "@a" pairs leave only the second.
        var dict = new Dictionary<string, ElvitiaValue>(pairs.Length, StringComparer.Ordinal);

        foreach (var (name, value) in pairs)
            dict[name] = value;

        return dict;
    }

    /// <summary>
    /// A null string becomes ElvitiaValue.Null, which is how nullable columns such as account_id
    /// are written with no value.
    /// </summary>
    public static ElvitiaValue Str(string? value)
        => value is null ? ElvitiaValue.Null : ElvitiaValue.FromString(value);

    public static ElvitiaValue Int(long value)
        => ElvitiaValue.FromInt64(value);

    // ------------------------------------------------------------------
    // Transaction-scoped variants for paths that batch many statements.
    // ------------------------------------------------------------------

    public static QueryResult Exec(
        ElvitiaDatabase db,
        ElvitiaTransaction transaction,
        string sql,
        IReadOnlyDictionary<string, ElvitiaValue>? parameters)
    {
        ArgumentNullException.ThrowIfNull(db);
        // Runs inside the caller's transaction without committing it; parameters may be null.
        return db.Engine.Execute(sql, transaction, parameters);
    }

    public static QueryResult Query(
        ElvitiaDatabase db,
        ElvitiaTransaction transaction,
        string sql,
        IReadOnlyDictionary<string, ElvitiaValue>? parameters)
    {
        ArgumentNullException.ThrowIfNull(db);
        return db.Engine.Execute(sql, transaction, parameters);
    }
}
