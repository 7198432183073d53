namespace Elvitia.Mail.Store;

/// <summary>
/// A single message's sort/filter metadata.
/// </summary>
public sealed record StoredMessage(
    string Id,
    string FolderId,
    string ThreadId,
    string InternetMessageId,
    string Subject,
    string FromAddress,
    string FromName,
    string DateUtc,
    string ReceivedUtc,
    int SizeBytes,
    int Flags,
    int Importance = 1,
    int HasAttachments = 0,
    string Snippet = "",
    long ChangeSeq = 0);
