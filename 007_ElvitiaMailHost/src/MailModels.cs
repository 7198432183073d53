/*
 * Defines the JSON shapes the mail host reads and writes for mailboxes, users, folders, messages,
 * attachments, calendar events, sync deltas, domain and mailbox requests, and outbound
 * diagnostics. Most are positional records whose every property carries an explicit
 * JsonPropertyName, so their keys hold whatever naming policy the serializer uses.
 * ComposeMessageDto and CreateEventRequest instead use init properties and take their keys from
 * the policy in force. Timestamps such as asOf, createdAt and changedAt are plain strings, so
 * their format is set by the code that fills them, not by the serializer.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Elvitia.Mail.Store;

namespace Elvitia.Mail.Host;

/// <summary>
/// Entry of MailboxListResponse.Mailboxes; only DisplayName may be null, while AccountId, Address
/// and Role are declared non-nullable.
/// </summary>
public record MailboxSwitchDto(
    [property: JsonPropertyName("accountId")] string AccountId,
    [property: JsonPropertyName("address")] string Address,
    [property: JsonPropertyName("displayName")] string? DisplayName,
    [property: JsonPropertyName("role")] string Role);

/// <summary>
/// Same keys as MailboxSwitchDto except that PrimaryAddress takes the place of displayName, so one
/// record holds both the address in use and a primary address.
/// </summary>
public record MembershipView(
    [property: JsonPropertyName("accountId")] string AccountId,
    [property: JsonPropertyName("address")] string Address,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("primaryAddress")] string PrimaryAddress);

/// <summary>
/// DefaultMailboxId is a non-nullable string, so a response with an empty Mailboxes list still has
/// to supply some value for it.
/// </summary>
public record MailboxListResponse(
    [property: JsonPropertyName("defaultMailboxId")] string DefaultMailboxId,
    [property: JsonPropertyName("mailboxes")] IReadOnlyList<MailboxSwitchDto> Mailboxes,
    [property: JsonPropertyName("asOf")] string AsOf);

public record UserListResponse(
    [property: JsonPropertyName("users")] IReadOnlyList<UserView> Users,
    [property: JsonPropertyName("asOf")] string AsOf);

public record MailboxDetail(
    [property: JsonPropertyName("profile")] MailboxProfile Profile,
    [property: JsonPropertyName("members")] IReadOnlyList<MemberDto> Members);

/// <summary>
/// The three counters are plain ints and are always written, zero included; GraphWebhookExpires is
/// a string, not a date type, so it passes through in whatever format its producer chose.
/// </summary>
public record MailboxProfile(
    [property: JsonPropertyName("accountId")] string AccountId,
    [property: JsonPropertyName("address")] string Address,
    [property: JsonPropertyName("displayName")] string? DisplayName,
    [property: JsonPropertyName("graphClientState")] string? GraphClientState,
    [property: JsonPropertyName("graphWebhookExpires")] string? GraphWebhookExpires,
    [property: JsonPropertyName("outboundSent24h")] int OutboundSent24h,
    [property: JsonPropertyName("outboundBounces24h")] int OutboundBounces24h,
    [property: JsonPropertyName("mxRy5Min")] int MxRy5Min);

public record MemberDto(
    [property: JsonPropertyName("userId")] string UserId,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("displayName")] string? DisplayName,
    [property: JsonPropertyName("role")] string Role);

/// <summary>
/// IsCoreIdentity is a plain bool and MemberMailboxCount a plain int, so both are always written,
/// false and zero included; only Email and DisplayName may be null.
/// </summary>
public record UserView(
    [property: JsonPropertyName("userId")] string UserId,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("displayName")] string? DisplayName,
    [property: JsonPropertyName("isCoreIdentity")] bool IsCoreIdentity,
    [property: JsonPropertyName("memberMailboxCount")] int MemberMailboxCount);

/// <summary>
/// HighestModSeq and the message counts are long, so large values survive as JSON numbers;
/// SystemRole is nullable while Type is always present.
/// </summary>
public record FolderDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("accountId")] string AccountId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("systemRole")] string? SystemRole,
    [property: JsonPropertyName("highestModSeq")] long HighestModSeq,
    [property: JsonPropertyName("totalMessages")] long TotalMessages,
    [property: JsonPropertyName("unreadMessages")] long UnreadMessages);

public record FolderListResponse(
    [property: JsonPropertyName("folders")] IReadOnlyList<FolderDto> Folders,
    [property: JsonPropertyName("asOf")] string AsOf);

public record RecipientDto(
    [property: JsonPropertyName("address")] string Address,
    [property: JsonPropertyName("displayName")] string? DisplayName);

/// <summary>
/// BodyStructure is a JsonElement, so the structure is embedded as raw JSON under the key
/// bodyStructureJson rather than as an escaped string, and a null value writes null. ReceivedDate,
/// CreatedAt and UpdatedAt are non-nullable strings, while SentDate may be null. Recipients use the
/// keys to and cc here, not the toRecipients and ccRecipients names of ComposeMessageDto.
/// </summary>
public record MessageDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("accountId")] string AccountId,
    [property: JsonPropertyName("folderId")] string FolderId,
    [property: JsonPropertyName("messageId")] string? MessageId,
    [property: JsonPropertyName("inReplyTo")] string? InReplyTo,
    [property: JsonPropertyName("subject")] string? Subject,
    [property: JsonPropertyName("sender")] string? Sender,
    [property: JsonPropertyName("sentDate")] string? SentDate,
    [property: JsonPropertyName("receivedDate")] string ReceivedDate,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("hasAttachments")] bool HasAttachments,
    [property: JsonPropertyName("isRead")] bool IsRead,
    [property: JsonPropertyName("isFlagged")] bool IsFlagged,
    [property: JsonPropertyName("isDraft")] bool IsDraft,
    [property: JsonPropertyName("isAnswered")] bool IsAnswered,
    [property: JsonPropertyName("bodyStructureJson")] JsonElement? BodyStructure,
    [property: JsonPropertyName("categories")] IReadOnlyList<string>? Categories,
    [property: JsonPropertyName("replyCount")] long? ReplyCount,
    [property: JsonPropertyName("lastReplyAt")] string? LastReplyAt,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("createdClientId")] string? CreatedClientId,
    [property: JsonPropertyName("to")] IReadOnlyList<RecipientDto>? To,
    [property: JsonPropertyName("cc")] IReadOnlyList<RecipientDto>? Cc,
    [property: JsonPropertyName("createdAt")] string CreatedAt,
    [property: JsonPropertyName("updatedAt")] string UpdatedAt);

public record MessageListResponse(
    [property: JsonPropertyName("messages")] IReadOnlyList<MessageDto> Messages,
    [property: JsonPropertyName("asOf")] string AsOf);

/// <summary>
/// Has no explicit JSON names, so under MailJsonContext's camel case its keys are subject, body,
/// toRecipients, ccRecipients and bccRecipients. The recipient lists start empty, so a body that
/// omits them yields empty lists rather than null.
/// </summary>
public record ComposeMessageDto
{
    public string? Subject { get; init; }
    /// <summary>
    /// Null when the request has no body key; when present, MessageBodyDto keeps the content type
    /// next to the text and html forms.
    /// </summary>
    public MessageBodyDto? Body { get; init; }
    public IReadOnlyList<RecipientDto> ToRecipients { get; init; } = [];
    public IReadOnlyList<RecipientDto> CcRecipients { get; init; } = [];
    public IReadOnlyList<RecipientDto> BccRecipients { get; init; } = [];
}

/// <summary>Body content shape (HTML/text/contentType) for saved-draft compose:
///   contentType is required for preserving how the client submitted the body.
/// </summary>
public record MessageBodyDto(
    [property: JsonPropertyName("contentType")] string ContentType,
    [property: JsonPropertyName("text")] string? Text,
    [property: JsonPropertyName("html")] string? Html);

/// <summary>
/// Every field is nullable, so a patch can carry any subset of them. After deserialization an
/// omitted key and an explicit null both arrive as null and cannot be told apart. Body text comes
/// in as the flat bodyText and htmlBody fields, not as a MessageBodyDto.
/// </summary>
public record PatchMessageRequest(
    [property: JsonPropertyName("isRead")] bool? IsRead,
    [property: JsonPropertyName("isFlagged")] bool? IsFlagged,
    [property: JsonPropertyName("isDraft")] bool? IsDraft,
    [property: JsonPropertyName("isAnswered")] bool? IsAnswered,
    [property: JsonPropertyName("subject")] string? Subject,
    [property: JsonPropertyName("to")] IReadOnlyList<RecipientDto>? To,
    [property: JsonPropertyName("cc")] IReadOnlyList<RecipientDto>? Cc,
    [property: JsonPropertyName("bodyText")] string? BodyText,
    [property: JsonPropertyName("htmlBody")] string? HtmlBody,
    [property: JsonPropertyName("clientId")] string? ClientId);

/// <summary>
/// Single-field body; a missing folderId key leaves the non-nullable string null, because
/// System.Text.Json does not enforce nullable reference annotations by default.
/// </summary>
public record MoveMessageRequest([property: JsonPropertyName("folderId")] string FolderId);
/// <summary>
/// Same rule as MoveMessageRequest: an absent messageId arrives as null despite the non-nullable
/// declaration.
/// </summary>
public record SendMailRequest([property: JsonPropertyName("messageId")] string MessageId);

/// <summary>
/// Outbound holds one OutboundMessageDto per outbound entry; an empty list is written as [] rather
/// than omitted.
/// </summary>
public record SendMailResponse(
    [property: JsonPropertyName("accountId")] string AccountId,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("outbound")] IReadOnlyList<OutboundMessageDto> Outbound);

/// <summary>
/// Carries a single body as ContentType plus Text, unlike MessageBodyDto, which has separate text
/// and html fields.
/// </summary>
public record BodyResponse(
    [property: JsonPropertyName("contentType")] string ContentType,
    [property: JsonPropertyName("text")] string? Text);

/// <summary>
/// Status is an int and is always written; Retryable and UserActionRequired are plain bools, so
/// false is written explicitly and clients can branch on them without null checks.
/// </summary>
public record ProblemPayload(
    [property: JsonPropertyName("type")] string? Type,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("status")] int Status,
    [property: JsonPropertyName("detail")] string? Detail,
    [property: JsonPropertyName("retryable")] bool Retryable,
    [property: JsonPropertyName("userActionRequired")] bool UserActionRequired);

public record AttachmentDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("messageId")] string MessageId,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("contentType")] string? ContentType,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("createdAt")] string CreatedAt);

public record AttachmentListResponse(
    [property: JsonPropertyName("attachments")] IReadOnlyList<AttachmentDto> Attachments,
    [property: JsonPropertyName("asOf")] string AsOf);

/// <summary>
/// Name and ContentType are declared non-nullable, while Content may be null.
/// </summary>
public record AddAttachmentRequest(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("contentType")] string ContentType,
    // Content is sent as a UTF-8 string by clients that prefer
    // app/json body shape, or as application/octet-stream raw bytes.
    [property: JsonPropertyName("content")] string? Content
);

/// <summary>
/// Every field is a non-nullable string, so each one must be filled before the record is
/// serialized.
/// </summary>
public record WellKnownMail(
    [property: JsonPropertyName("domain")] string Domain,
    [property: JsonPropertyName("searchUrl")] string SearchUrl,
    [property: JsonPropertyName("postUrl")] string PostUrl,
    [property: JsonPropertyName("patchUrl")] string PatchUrl,
    [property: JsonPropertyName("deltaUrl")] string DeltaUrl,
    [property: JsonPropertyName("sendUrl")] string SendUrl,
    [property: JsonPropertyName("bodyUrlTemplate")] string BodyUrlTemplate,
    [property: JsonPropertyName("provider")] string Provider);

/// <summary>
/// AllDay is an int here and is written as a JSON number, while CreateEventRequest and
/// PatchEventRequest take it as a bool. DtStart and DtEnd are strings passed through as given.
/// </summary>
public record CalendarEventDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("accountId")] string AccountId,
    [property: JsonPropertyName("uid")] string Uid,
    [property: JsonPropertyName("subject")] string? Subject,
    [property: JsonPropertyName("organizer")] string? Organizer,
    [property: JsonPropertyName("dtStart")] string DtStart,
    [property: JsonPropertyName("dtEnd")] string DtEnd,
    [property: JsonPropertyName("allDay")] int AllDay,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("attendeeCount")] int AttendeeCount,
    [property: JsonPropertyName("highestModSeq")] long HighestModSeq,
    [property: JsonPropertyName("createdAt")] string CreatedAt,
    [property: JsonPropertyName("updatedAt")] string UpdatedAt);

public record EventListResponse(
    [property: JsonPropertyName("events")] IReadOnlyList<CalendarEventDto> Events,
    [property: JsonPropertyName("asOf")] string AsOf);

/// <summary>Single item in a sync delta — either a created/updated event or a removal tombstone.</summary>
public record DeltaItemDto(
    [property: JsonPropertyName("@odata.kind")] string Kind,
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("uid")] string? Uid,
    [property: JsonPropertyName("subject")] string? Subject,
    [property: JsonPropertyName("dtStart")] string? DtStart,
    [property: JsonPropertyName("dtEnd")] string? DtEnd,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("modSeq")] long ModSeq,
    [property: JsonPropertyName("changeType")] string ChangeType,
    [property: JsonPropertyName("changedAt")] string ChangedAt,
    [property: JsonPropertyName("reason")] string? Reason);

public record DeltaResponse(
    [property: JsonPropertyName("accountId")] string AccountId,
    [property: JsonPropertyName("value")] IReadOnlyList<DeltaItemDto> Value,
    [property: JsonPropertyName("nextLink")] string NextLink,
    [property: JsonPropertyName("deltaLink")] string DeltaLink,
    [property: JsonPropertyName("newCursor")] string NewCursor,
    [property: JsonPropertyName("serverCurrentModSeq")] long ServerCurrentModSeq);

public record CalendarAttendeeDto(
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("email")] string Email);

/// <summary>
/// Start and End are C# required members, so System.Text.Json throws a JsonException for a body
/// missing either of them instead of building the record. Other fields fall back to defaults:
/// AllDay and SendInvite false, Attendees an empty list. Under camel case the keys are summary,
/// start, end, allDay, attendees and sendInvite.
/// </summary>
public record CreateEventRequest
{
    public string? Summary { get; init; }
    public required string Start { get; init; }
    public required string End { get; init; }
    public bool AllDay { get; init; }
    public IReadOnlyList<CalendarAttendeeDto> Attendees { get; init; } = [];
    public bool SendInvite { get; init; }
}

/// <summary>
/// All fields are nullable for partial updates; AllDay is bool? here, so an absent key (null)
/// differs from false, and this shape has no sendInvite field.
/// </summary>
public record PatchEventRequest(
    [property: JsonPropertyName("summary")] string? Summary,
    [property: JsonPropertyName("start")] string? Start,
    [property: JsonPropertyName("end")] string? End,
    [property: JsonPropertyName("allDay")] bool? AllDay,
    [property: JsonPropertyName("attendees")] IReadOnlyList<CalendarAttendeeDto>? Attendees);

/// <summary>
/// Name is the only non-nullable field; Id, Type and SystemRole may each be omitted and then arrive
/// as null.
/// </summary>
public record FolderCreateRequest(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("type")] string? Type,
    [property: JsonPropertyName("systemRole")] string? SystemRole);

/// <summary>
/// Name is nullable, so a body without it deserializes without error and arrives as null.
/// </summary>
public record FolderPatchRequest(
    [property: JsonPropertyName("name")] string? Name);

/// <summary>
/// The allowlist travels as an untyped JsonNode, so any JSON value passes through without a schema.
/// AllowlistPutRequest uses the same key and type, so a response body has the same shape as a put
/// body.
/// </summary>
public record AllowlistResponse(
    [property: JsonPropertyName("allowlist")] System.Text.Json.Nodes.JsonNode Allowlist);

public record AllowlistPutRequest(
    [property: JsonPropertyName("allowlist")] System.Text.Json.Nodes.JsonNode Allowlist);

/// <summary>
/// Same untyped pattern as the allowlist, with AliasesPutRequest sharing the aliases key and
/// JsonNode type.
/// </summary>
public record AliasesResponse(
    [property: JsonPropertyName("aliases")] System.Text.Json.Nodes.JsonNode Aliases);

public record AliasesPutRequest(
    [property: JsonPropertyName("aliases")] System.Text.Json.Nodes.JsonNode Aliases);

// ── Mailbox requests + per-tenant domains ───────────────────────

public record MailboxRequestDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("requestedLocalPart")] string RequestedLocalPart,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("grantedAccountId")] string? GrantedAccountId,
    [property: JsonPropertyName("createdAt")] string CreatedAt);

/// <summary>
/// Unlike most list responses here, it carries no asOf stamp.
/// </summary>
public record MailboxRequestListResponse(
    [property: JsonPropertyName("requests")] IReadOnlyList<MailboxRequestDto> Requests);

/// <summary>
/// The MxTarget property is written under the key suggestedMxTarget, so the C# name and the JSON
/// key differ. VerifiedAt, LastCheckedAt and LastError may be null.
/// </summary>
public record MailDomainDto(
    [property: JsonPropertyName("domain")] string Domain,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("verifiedAt")] string? VerifiedAt,
    [property: JsonPropertyName("lastCheckedAt")] string? LastCheckedAt,
    [property: JsonPropertyName("lastError")] string? LastError,
    [property: JsonPropertyName("suggestedMxTarget")] string MxTarget);

/// <summary>
/// BaseDomain sits beside the list, so it is present even when Domains is empty.
/// </summary>
public record MailDomainListResponse(
    [property: JsonPropertyName("domains")] IReadOnlyList<MailDomainDto> Domains,
    [property: JsonPropertyName("baseDomain")] string BaseDomain);

public record PutMailDomainRequest(
    [property: JsonPropertyName("domain")] string Domain);

/// <summary>
/// The body holds only localPart; it has no domain field.
/// </summary>
public record CreateMailboxRequestBody(
    [property: JsonPropertyName("localPart")] string LocalPart);

// ── Outbound diagnostics ────────────────────────────────────────

public record OutboundStatusResponse(
    [property: JsonPropertyName("configured")] bool Configured,
    [property: JsonPropertyName("mode")] string? Mode,
    [property: JsonPropertyName("fallbackUsed")] bool FallbackUsed,
    [property: JsonPropertyName("primarySmarthost")] string? PrimarySmarthost,
    [property: JsonPropertyName("fallbackSmarthost")] string? FallbackSmarthost,
    [property: JsonPropertyName("auth")] OutboundAuthStatus? Auth);

/// <summary>
/// Recipient is the only non-nullable field; Subject and FromAddress may be omitted and then arrive
/// as null.
/// </summary>
public record OutboundProbeRequest(
    [property: JsonPropertyName("recipient")] string Recipient,
    [property: JsonPropertyName("subject")] string? Subject,
    [property: JsonPropertyName("fromAddress")] string? FromAddress);

/// <summary>
/// MessageId, State and Recipient are non-nullable strings, while RemoteMxHost, Diagnostic and
/// LastError may each be null in a probe result.
/// </summary>
public record OutboundProbeResponse(
    [property: JsonPropertyName("messageId")] string MessageId,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("recipient")] string Recipient,
    [property: JsonPropertyName("remoteMxHost")] string? RemoteMxHost,
    [property: JsonPropertyName("diagnostic")] string? Diagnostic,
    [property: JsonPropertyName("lastError")] string? LastError);
