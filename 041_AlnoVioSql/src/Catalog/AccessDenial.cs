using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Catalog;

/// <summary>
/// One permission gap reported by <see cref="RuleAuthorizer.Check"/>: a required privilege the principal
/// was not granted, on an object that either is missing or that the principal cannot use.
/// <see cref="Missing"/> holds the privilege bits that are absent; for a check made through a view, it
/// holds the required bits that a deny withholds.
/// </summary>
/// <param name="Object">The catalog object the privilege applies to.</param>
/// <param name="Missing">The required privilege bits the principal lacks on <see cref="Object"/>.</param>
/// <param name="Span">Where the statement names <see cref="Object"/> — what the diagnostic points at.</param>
public readonly record struct AccessDenial(CatalogObject Object, PrivilegeFlags Missing, SourceSpan Span)
{
    /// <summary>
    /// The diagnostic's human-readable line: the missing privilege and the object it is missing
    /// on. The message is the same whether or not the object exists, so the SQL surface never reveals that
    /// an unreadable object is real.
    /// </summary>
    public string Message => $"the principal does not have {Missing} permission on '{Object.QualifiedName}', or it does not exist";

    /// <summary>The denial as a diagnostic at <see cref="Span"/>.</summary>
    public SqlDiagnostic Diagnostic => new(SqlErrorCode.PermissionDenied, Span, Message);
}
