namespace Elvitia.Mail.Store;

/// <summary>
/// Attachment metadata.
/// </summary>
/// <param name="Id">Attachment id.</param>
/// <param name="MessageId">Owning message id.</param>
/// <param name="Name">File name.</param>
/// <param name="ContentType">MIME type.</param>
/// <param name="SizeBytes">Raw byte size.</param>
/// <param name="ContentId">Content-ID for inline references.</param>
/// <param name="IsInline">1 when inline, 0 when attached file.</param>
public sealed record StoredAttachment(
    string Id,
    string MessageId,
    string Name,
    string ContentType,
    int SizeBytes,
    string ContentId,
    int IsInline);
