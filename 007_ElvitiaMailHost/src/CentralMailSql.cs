namespace Elvitia.Mail.Host;

/// <summary>Address spelling shared by every mailbox read.</summary>
internal static class CentralMailSql
{
    /// <summary>The canonical <c>local@domain</c>, lower-cased.</summary>
    public static string CanonicalAddress(string localPart, string domain) =>
        (localPart.Trim() + "@" + domain.Trim().TrimEnd('.')).ToLowerInvariant();
}
