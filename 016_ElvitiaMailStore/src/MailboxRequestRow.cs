/*
 * Holds one mailbox request's fields, all as strings, including status and decision time.
 */
namespace Elvitia.Mail.Store;

public sealed record MailboxRequestRow(
    string Id,
    string Principal,
    string LocalPart,
    string DisplayName,
    string Status,
    string CreatedUtc,
    string DecidedUtc,
    string Domain);
