namespace Elvitia.Mail.Store;

public static class WellKnownFolders
{
    /// <summary>
    /// Well-known folder names, in display order.
    /// </summary>
    public static readonly string[] Names =
    {
        "inbox", "drafts", "sentitems", "deleteditems", "junkemail", "outbox", "archive"
    };

    public const string EmptyParent = "00000000-0000-0000-0000-000000000000";
}
