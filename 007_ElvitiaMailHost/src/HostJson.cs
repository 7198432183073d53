/*
 * Defines the request and response shapes that the mail host exchanges as JSON. They cover users
 * and tokens, mailboxes and their members, folders, messages and drafts, attachments, calendar
 * events, allowlists, aliases, domains, mailbox requests and outbound probes. Most types are
 * either sealed records bound through their constructor parameters or sealed classes with
 * init-only properties, many of them marked required. MailJsonContext at the end registers these
 * types, plus a few declared elsewhere, for System.Text.Json source generation with camelCase
 * property names. Timestamps travel as strings rather than DateTime values, so their format is set
 * by whatever code fills them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Elvitia.Mail.Host;

/// <summary>
/// Bound through its constructor during deserialization, so the camelCase keys username and
/// password fill the two parameters.
/// </summary>
internal sealed record CreateUserRequest(string Username, string Password);

/// <summary>
/// DisplayName is the only patchable field and it is nullable, so an omitted key and an explicit
/// null both arrive here as null.
/// </summary>
internal sealed record PatchMailboxRequest(string? DisplayName);

/// <summary>
/// Returned when a token is issued; TokenType and Hint are plain strings whose values are chosen by
/// the issuing code.
/// </summary>
internal sealed record IssuedTokenDto(string Sid, string Token, string TokenType, string Hint);

/// <summary>
/// One token row in a list: unlike IssuedTokenDto it has no Token member, only HintPrefix, so a
/// list response carries no full token value.
/// </summary>
internal sealed class MailTokenListItemDto {
	public required string Sid { get; init; }
	public required string HintPrefix { get; init; }
	public string? Label { get; init; }
	/// <summary>
	/// Permissions are kept as a raw JSON string, so they serialize as an escaped string value, not
	/// as a nested object.
	/// </summary>
	public string? PermissionsJson { get; init; }
	/// <summary>
	/// CreatedUtc is required; the last-used and revoked stamps are nullable and, with the default
	/// options used here, are written as null when unset.
	/// </summary>
	public required string CreatedUtc { get; init; }
	public string? LastUsedUtc { get; init; }
	public string? RevokedUtc { get; init; }
}

/// <summary>
/// Wraps the list in an Items property so the response body is a JSON object, not a bare array.
/// </summary>
internal sealed class MailTokenListResponse {
	public required IReadOnlyList<MailTokenListItemDto> Items { get; init; }
}

/// <summary>
/// A single member address of a mailbox; MailboxDetail carries a list of these.
/// </summary>
internal sealed record MemberDto(string Address);

/// <summary>One row for the header account switcher. <c>Access</c> is <c>Owner</c> or <c>Shared</c>; <c>Kind</c> is <c>User</c>, <c>Room</c>, <c>Equipment</c>, or <c>Group</c>.</summary>
internal sealed class MailboxSwitchDto {
	/// <summary>
	/// All values here are strings, not enums, so nothing in this type checks that Kind and Access
	/// hold the listed values.
	/// </summary>
	public required string Id { get; init; }
	public required string Address { get; init; }
	public required string Kind { get; init; }
	public required string Access { get; init; }
	public string? DisplayName { get; init; }
}

internal sealed class MailboxListResponse {
	public required IReadOnlyList<MailboxSwitchDto> Items { get; init; }
}

/// <summary>
/// Reuses MailTokenListItemDto as its item shape, so each user row has the same fields as a token
/// row.
/// </summary>
internal sealed class UserListResponse {
	public required IReadOnlyList<MailTokenListItemDto> Items { get; init; }
}

/// <summary>
/// Pairs a mailbox profile with its member list in one response; both serialize as nested objects.
/// </summary>
internal sealed record MailboxDetail(
	MailboxProfile Mailbox,
	IReadOnlyList<MemberDto> Members);

/// <summary>
/// AccountId is the only nullable identifier here; Kind is plain text, like MailboxSwitchDto.Kind.
/// </summary>
internal sealed record MailboxProfile(
	string Id,
	string? AccountId,
	string Address,
	string Kind,
	string? DisplayName,
	string CreatedUtc);

/// <summary>
/// FolderKind is optional text beside the free-form Name; SortOrder is a required int, so an object
/// initializer must set it even when 0 is meant.
/// </summary>
internal sealed class FolderDto {
	public required string Id { get; init; }
	public required string MailboxId { get; init; }
	public required string Name { get; init; }
	public string? FolderKind { get; init; }
	public required int SortOrder { get; init; }
}

internal sealed class FolderListResponse {
	public required IReadOnlyList<FolderDto> Items { get; init; }
}

/// <summary>
/// Kind is free text and Address may be null, so consumers must handle a recipient row with no
/// address.
/// </summary>
internal sealed record RecipientDto(string Kind, string? Address, string? DisplayName);

/// <summary>
/// Carries no body text; BodyResponse is the separate shape that holds ContentType and Body.
/// </summary>
internal sealed class MessageDto {
	public required string Id { get; init; }
	public string? AccountId { get; init; }
	public required string MailboxId { get; init; }
	public required string FolderId { get; init; }
	public required string InternetMessageId { get; init; }
	public string? InReplyTo { get; init; }
	public string? ReferencesChain { get; init; }
	public string? ConversationKey { get; init; }
	public required string Subject { get; init; }
	public string? SenderAddress { get; init; }
	/// <summary>
	/// Direction is a raw int; which numbers stand for which direction is decided outside this
	/// type.
	/// </summary>
	public required int Direction { get; init; }
	public bool IsDraft { get; init; }
	public required string ReceivedUtc { get; init; }
	public string? SentUtc { get; init; }
	public required bool IsRead { get; init; }
	public required bool IsFlagged { get; init; }
	/// <summary>
	/// Required, so every message object built in code must set its recipient list, even if it is
	/// empty.
	/// </summary>
	public required IReadOnlyList<RecipientDto> Recipients { get; init; }
}

/// <summary>
/// NextCursor is nullable here, unlike DeltaResponse, where it is non-nullable and HasMore is a
/// separate flag.
/// </summary>
internal sealed class MessageListResponse {
	public required IReadOnlyList<MessageDto> Items { get; init; }
	public string? NextCursor { get; init; }
}

/// <summary>
/// To is required while Cc and Bcc may be null; the body text travels inline in Body with
/// ContentType beside it.
/// </summary>
internal sealed record ComposeMessageDto(
	string MailboxId,
	string FolderId,
	string InternetMessageId,
	string Subject,
	string From,
	IReadOnlyList<string> To,
	IReadOnlyList<string>? Cc,
	IReadOnlyList<string>? Bcc,
	int Direction,
	string ReceivedUtc,
	string? SentUtc,
	bool IsRead,
	string? InReplyTo,
	string? References,
	string ContentType,
	string Body);

/// <summary>
/// Every member is nullable, so a patch can name only the fields it changes and a handler can tell
/// an absent value (null) from false.
/// </summary>
internal sealed record PatchMessageRequest(
	bool? IsRead,
	bool? IsFlagged,
	bool? IsDeleted,
	string? FolderId);

internal sealed record MoveMessageRequest(string FolderId);

/// <summary>
/// FolderId is optional here, unlike in ComposeMessageDto; DraftId defaults to null, so a body that
/// omits it still binds.
/// </summary>
internal sealed record SendMailRequest(
	string MailboxId,
	string? FolderId,
	string From,
	IReadOnlyList<string> To,
	IReadOnlyList<string>? Cc,
	IReadOnlyList<string>? Bcc,
	string Subject,
	string ContentType,
	string Body,
	/// <summary>When set, send the saved draft’s current row and drop this id (must match a user message with <see cref="MessageDto.IsDraft"/> true).</summary>
	string? DraftId = null);

/// <summary>
/// The parameter names are already lower camel case, which the naming policy leaves unchanged, so
/// the keys are messageId, accepted and recipients.
/// </summary>
internal sealed record SendMailResponse(string messageId, int accepted, IReadOnlyList<string> recipients);

internal sealed record BodyResponse(string ContentType, string Body);

/// <summary>
/// One changed row: Entity and ChangeKind are strings, and the time of the change is carried as
/// text.
/// </summary>
internal sealed record DeltaItemDto(string Entity, string Id, string ChangeKind, string ChangedUtc);

/// <summary>
/// Whether more changes remain is read from HasMore, since NextCursor is declared non-nullable.
/// </summary>
internal sealed record DeltaResponse(
	IReadOnlyList<DeltaItemDto> Items,
	string NextCursor,
	bool HasMore);

/// <summary>
/// Metadata only; the file bytes are not part of this type, while AddAttachmentRequest sends them
/// as base64.
/// </summary>
internal sealed class AttachmentDto {
	public required string Id { get; init; }
	public string? AccountId { get; init; }
	public required string MessageId { get; init; }
	public required string FileName { get; init; }
	public required string ContentType { get; init; }
	/// <summary>
	/// A long, so sizes above int.MaxValue bytes (about 2 GiB) still fit.
	/// </summary>
	public required long SizeBytes { get; init; }
	public required bool IsInline { get; init; }
}

internal sealed class EventListResponse {
	public required IReadOnlyList<CalendarEventDto> Items { get; init; }
	public string? NextCursor { get; init; }
}

internal sealed class AttachmentListResponse {
	public required IReadOnlyList<AttachmentDto> Items { get; init; }
	public string? NextCursor { get; init; }
}

/// <summary>
/// ContentBase64 holds the file bytes as base64 text, so the JSON grows to about four thirds of the
/// file size: 3000 bytes become 4000 characters. SizeBytes, SortOrder and AccountId are optional.
/// </summary>
internal sealed record AddAttachmentRequest(
	string FileName,
	string ContentType,
	string ContentBase64,
	string? ContentId,
	bool IsInline,
	long? SizeBytes,
	int? SortOrder,
	string? AccountId);

/// <summary>Short name and URI suffix: <c>GET /api/mail/.well-known/outlook-autoconfig.xml</c> (outlook.com),
/// <c>GET /api/mail/.well-known/schemas-microsoft-com:autodiscover:outlook.xml</c> (microsoft.com) per
/// <see href="https://schemas.microsoft.com/exchange/autodiscover/outlook/autoconfigobjecttype/">Autodiscover resources</see>.</summary>
internal static class WellKnownMail {
	/// <summary>
	/// Each suffix is appended after the well-known path shown in the summary; the second one
	/// contains colons and is used verbatim.
	/// </summary>
	public const string OutlookComAutoConfigSuffix = "outlook-autoconfig.xml";
	public const string MicrosoftComOutlookSuffix = "schemas-microsoft-com:autodiscover:outlook.xml";
}

/// <summary>
/// Recurrence data stays as text: Rrule and ExDates are strings, not parsed structures, and
/// StartUtc and EndUtc are required strings.
/// </summary>
internal sealed class CalendarEventDto {
	public required string Id { get; init; }
	public string? AccountId { get; init; }
	public required string MailboxId { get; init; }
	public string? OwnerAddress { get; init; }
	public string? OrganizerAddress { get; init; }
	public required string Subject { get; init; }
	public string? BodyContentType { get; init; }
	public string? Body { get; init; }
	public required string StartUtc { get; init; }
	public required string EndUtc { get; init; }
	public string? Timezone { get; init; }
	public string? Location { get; init; }
	public required bool AllDay { get; init; }
	public string? Rrule { get; init; }
	public string? ExDates { get; init; }
	public string? Status { get; init; }
	public required bool IsRead { get; init; }
	public string? LinkedMessageId { get; init; }
	public required IReadOnlyList<CalendarAttendeeDto> Attendees { get; init; }
}

/// <summary>
/// Only Address is required; Role and Response are nullable free text.
/// </summary>
internal sealed record CalendarAttendeeDto(string Address, string? DisplayName, string? Role, string? Response);

/// <summary>
/// Timezone is non-nullable here, so creating an event names one, while AllDay is a nullable bool
/// that may be left out.
/// </summary>
internal sealed record CreateEventRequest(
	string MailboxId,
	string Subject,
	string StartUtc,
	string EndUtc,
	string Timezone,
	string? BodyContentType,
	string? Body,
	string? Location,
	bool? AllDay,
	string? Rrule,
	string? ExDates,
	string? OrganizerAddress,
	IReadOnlyList<CalendarAttendeeDto>? Attendees,
	string? Status,
	string? LinkedMessageId,
	string? AccountId,
	string? OwnerAddress);

/// <summary>
/// Every member is nullable, so a patch sends only the fields it changes; Attendees, when present,
/// is a list of full attendee records.
/// </summary>
internal sealed record PatchEventRequest(
	string? Subject,
	string? BodyContentType,
	string? Body,
	string? StartUtc,
	string? EndUtc,
	string? Timezone,
	string? Location,
	bool? AllDay,
	string? Rrule,
	string? ExDates,
	IReadOnlyList<CalendarAttendeeDto>? Attendees,
	string? Status,
	bool? IsRead);

/// <summary>
/// MailboxId and Name are required; kind, order and account may be omitted.
/// </summary>
internal sealed record FolderCreateRequest(
	string MailboxId,
	string Name,
	string? FolderKind,
	int? SortOrder,
	string? AccountId);

internal sealed record FolderPatchRequest(string? Name, string? FolderKind, int? SortOrder);

/// <summary>
/// GET and PUT use separate records; only the PUT body allows a null list.
/// </summary>
internal sealed record AllowlistResponse(IReadOnlyList<string> Addresses);

internal sealed record AllowlistPutRequest(IReadOnlyList<string>? Addresses);

/// <summary>Body for GET <c>/api/mail/mailboxes/{mailboxId}/aliases</c>.</summary>
internal sealed record AliasesResponse(IReadOnlyList<string> Addresses);

/// <summary>Body for PUT <c>/api/mail/mailboxes/{mailboxId}/aliases</c>. Every alias must use the mailbox's own
/// registered domain. <c>null</c> is treated as an empty list. Replaces the entire managed set.</summary>
internal sealed record AliasesPutRequest(IReadOnlyList<string>? Addresses);

/// <summary>
/// Status is a required string, and every reviewer field is nullable.
/// </summary>
internal sealed class MailboxRequestDto {
	public required string Id { get; init; }
	public required string Address { get; init; }
	public string? DisplayName { get; init; }
	public required string Status { get; init; }
	public string? RequestedByAccountId { get; init; }
	public string? ReviewedByAccountId { get; init; }
	public string? ReviewedUtc { get; init; }
	public string? ApprovedMailboxId { get; init; }
	public string? RejectionReason { get; init; }
	public required string CreatedUtc { get; init; }
}

internal sealed record MailboxRequestListResponse(IReadOnlyList<MailboxRequestDto> Items);

/// <summary>
/// One registered domain with the account it belongs to and its creation time.
/// </summary>
internal sealed class MailDomainDto {
	public required string Domain { get; init; }
	public required string AccountId { get; init; }
	public required string CreatedUtc { get; init; }
}

internal sealed class MailDomainListResponse {
	public required IReadOnlyList<MailDomainDto> Items { get; init; }
}

/// <summary>
/// AccountId is the only field and may be null.
/// </summary>
internal sealed record PutMailDomainRequest(string? AccountId);

/// <summary>
/// DisplayName and DesiredKind default to null, so a body holding just an address binds.
/// </summary>
internal sealed record CreateMailboxRequestBody(
	string Address,
	string? DisplayName = null,
	string? DesiredKind = null);

/// <summary>
/// Diagnostic probe request — DNS walk (default) or full SMTP probe of a specific address. The SMTP walk sends
/// <c>RCPT TO</c> to the high-MX of the resolved domain; pass any address to test, even one that doesn't exist
/// (the remote SMTP reply tells you something). Useful when mail silently doesn't arrive at a remote provider — most likely the
/// remote rejects our envelope source during <c>RCPT TO</c>.
/// </summary>
internal sealed record OutboundProbeRequest(string Address, bool Smtp = false);

/// <summary>Response shape for an outbound probe. SMTP fields are null when DNS-only was requested or a TCP failure occurred.</summary>
internal sealed record OutboundProbeResponse(
	string Domain,
	string HighestMxHost,
	int HighestMxPreference,
	string? ResolvedIp,
	bool SmtpAttempted,
	bool SmtpConnected,
	int? SmtpGreetingCode,
	string? SmtpGreetingLine,
	int? SmtpRcptCode,
	string? SmtpRcptLine,
	string? FailureStage,
	string? FailureMessage);

/// <summary>Source-generated JSON serializer context for the mail host DTOs.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(HealthResponse))]
[JsonSerializable(typeof(ProblemPayload))]
[JsonSerializable(typeof(CreateUserRequest))]
[JsonSerializable(typeof(PatchMailboxRequest))]
[JsonSerializable(typeof(IssuedTokenDto))]
[JsonSerializable(typeof(MailTokenListItemDto))]
[JsonSerializable(typeof(MailTokenListResponse))]
[JsonSerializable(typeof(MemberDto))]
[JsonSerializable(typeof(MailboxSwitchDto))]
[JsonSerializable(typeof(MailboxListResponse))]
[JsonSerializable(typeof(UserListResponse))]
[JsonSerializable(typeof(MailboxDetail))]
[JsonSerializable(typeof(MailboxProfile))]
[JsonSerializable(typeof(IReadOnlyList<MemberDto>))]
[JsonSerializable(typeof(FolderDto))]
[JsonSerializable(typeof(FolderListResponse))]
[JsonSerializable(typeof(RecipientDto))]
[JsonSerializable(typeof(MessageDto))]
[JsonSerializable(typeof(MessageListResponse))]
[JsonSerializable(typeof(ComposeMessageDto))]
[JsonSerializable(typeof(PatchMessageRequest))]
[JsonSerializable(typeof(MoveMessageRequest))]
[JsonSerializable(typeof(SendMailRequest))]
[JsonSerializable(typeof(SendMailResponse))]
[JsonSerializable(typeof(BodyResponse))]
[JsonSerializable(typeof(DeltaItemDto))]
[JsonSerializable(typeof(DeltaResponse))]
[JsonSerializable(typeof(CalendarEventDto))]
[JsonSerializable(typeof(EventListResponse))]
[JsonSerializable(typeof(AttachmentDto))]
[JsonSerializable(typeof(AttachmentListResponse))]
[JsonSerializable(typeof(AddAttachmentRequest))]
[JsonSerializable(typeof(CalendarAttendeeDto))]
[JsonSerializable(typeof(CreateEventRequest))]
[JsonSerializable(typeof(PatchEventRequest))]
[JsonSerializable(typeof(FolderCreateRequest))]
[JsonSerializable(typeof(FolderPatchRequest))]
[JsonSerializable(typeof(AllowlistResponse))]
[JsonSerializable(typeof(AllowlistPutRequest))]
[JsonSerializable(typeof(AliasesResponse))]
[JsonSerializable(typeof(AliasesPutRequest))]
[JsonSerializable(typeof(MailboxRequestDto))]
[JsonSerializable(typeof(MailboxRequestListResponse))]
[JsonSerializable(typeof(MailDomainDto))]
[JsonSerializable(typeof(MailDomainListResponse))]
[JsonSerializable(typeof(PutMailDomainRequest))]
[JsonSerializable(typeof(CreateMailboxRequestBody))]
[JsonSerializable(typeof(OutboundStatusResponse))]
[JsonSerializable(typeof(OutboundProbeRequest))]
[JsonSerializable(typeof(OutboundProbeResponse))]
internal sealed partial class MailJsonContext : JsonSerializerContext;
