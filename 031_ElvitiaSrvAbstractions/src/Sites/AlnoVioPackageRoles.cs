namespace Elvitia.Srv.Abstractions.Sites;

/// <summary>
/// The roles a Elvitia DB package can be marked with in its notes: the database
/// itself or the token ledger.
/// </summary>
public static class AlnoVioPackageRoles
{
    /// <summary>
    /// Role matching ignores case. The bare role or the role followed by a colon matches, so
    /// "Database:primary" counts but "databases" does not. Null notes never match.
    /// </summary>
    public const string Database = "database";

    public const string Tokens = "tokens";

    /// <summary>True if the notes mark the database role.</summary>
    public static bool IsDatabase(string? notes) =>
        string.Equals(notes, Database, StringComparison.OrdinalIgnoreCase)
        || notes?.StartsWith(Database + ":", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>True if the notes mark the token ledger role.</summary>
    public static bool IsTokens(string? notes) =>
        string.Equals(notes, Tokens, StringComparison.OrdinalIgnoreCase)
        || notes?.StartsWith(Tokens + ":", StringComparison.OrdinalIgnoreCase) == true;
}
