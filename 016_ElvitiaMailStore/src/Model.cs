namespace Elvitia.Mail.Store;

/// <summary>
/// Effective access on a mailbox.
/// </summary>
public enum MailboxAccess
{
    None = 0,
    Reader = 1,
    Member = 2,
    Owner = 3,
}

[Flags]
public enum MessageFlags
{
    None = 0,
    Seen = 1,
    Flagged = 2,
    Draft = 4,
    Answered = 8,
    Deleted = 16,
    Recent = 32,
}
