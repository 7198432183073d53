/*
 * Defines the request and response shapes of the mail host's JSON HTTP API, plus a
 * System.Text.Json source-generated context, MailJsonContext, that builds their serialization
 * metadata at compile time with camelCase property names. Request types are classes with settable
 * properties so the deserializer can fill them. Responses are mostly immutable records, built
 * through positional constructors or required init members. Any type handed straight to the
 * serializer through this context needs its own JsonSerializable attribute, while types reached
 * only as members of a listed type get metadata generated along with it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using AlnoVio.Core;
using AlnoVio.Execution;
using Elvitia.Mail.Smtp;
using Elvitia.Mail.Store;
using Elvitia.SDK;
using Elvitia.SDK.ServiceHost;
using Elvitia.SDK.ServiceHost.Compat;

namespace Elvitia.Mail.Host;

// =============================================================================
// DTOs. camelCase JSON.
// =============================================================================

internal sealed record HealthResponse(string Status, string Service, string Version, string ServiceId);
/// <summary>
/// With the camelCase policy this is written as type, title, status and code, and Status is a JSON
/// number rather than text.
/// </summary>
internal sealed record ProblemPayload(string Type, string Title, int Status, string Code);

/// <summary>
/// Non-nullable request strings default to the empty string, so a body that omits address,
/// displayName or password deserializes to "" rather than null, and a check for a missing value
/// sees an empty string.
/// </summary>
internal sealed class CreateUserRequest
{
    public string Address { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Password { get; set; } = "";
}

/// <summary>
/// Every field is nullable, so a property left out of the JSON stays null, which lets a handler
/// tell an omitted active from an explicit false.
/// </summary>
internal sealed class PatchMailboxRequest
{
    public bool? Active { get; set; }
    public bool? MustChangePassword { get; set; }
    public string? OwnerUserId { get; set; }
    public string? MemberDomainId { get; set; }
    public string? DefaultShopId { get; set; }
}

/// <summary>
/// Token is carried here alongside Id and DisplayPrefix, whereas the list item type below has no
/// token field, so the full value appears only in this response.
/// </summary>
internal sealed record IssuedTokenDto(string Id, string DisplayPrefix, string Token);

/// <summary>
/// The required modifier makes the compiler reject any object initializer that leaves out one of
/// these members, while Revoked is optional and defaults to false.
/// </summary>
internal sealed record MailTokenListItemDto
{
    public required string Id { get; init; }
    public required string DisplayPrefix { get; init; }
    public required string Principal { get; init; }
    public required string Address { get; init; }
    public required string CreatedUtc { get; init; }
    public bool Revoked { get; init; }
}

internal sealed record MailTokenListResponse
{
    public required IReadOnlyList<MailTokenListItemDto> Items { get; init; }
}

internal sealed record MemberDto
{
    public required string Principal { get; init; }
    public required string Access { get; init; }
}

/// <summary>
/// One entry shape, Principal plus Address, serves both the mailbox list and the user list below,
/// and the two responses differ only in the JSON property name, mailboxes versus users.
/// </summary>
internal sealed record MailboxSwitchDto(string Principal, string Address);
internal sealed record MailboxListResponse(IReadOnlyList<MailboxSwitchDto> Mailboxes);
internal sealed record UserListResponse(IReadOnlyList<MailboxSwitchDto> Users);

/// <summary>
/// Serialized as a single object with a nested profile and a members array. Nullable members such
/// as ownerUserId are written as explicit nulls, because the context options leave the default
/// ignore condition unchanged.
/// </summary>
internal sealed record MailboxDetail(
    string Principal,
    string Address,
    bool Active,
    string? OwnerUserId,
    string? MemberDomainId,
    string? DefaultShopId,
    bool MustChangePassword,
    MailboxProfile Profile,
    IReadOnlyList<MemberDto> Members);

internal sealed record MailboxProfile(string DisplayName, string? Title, string? Phone, string? Signature);

internal sealed record FolderDto(string Id, string DisplayName, string WellKnown, int SortHint);
internal sealed record FolderListResponse(IReadOnlyList<FolderDto> Folders);

internal sealed record RecipientDto(string? Name, string Address);

/// <summary>
/// From is a single RecipientDto while To and Cc are lists, and there is no Bcc field here even
/// though ComposeMessageDto and SendMailRequest accept one.
/// </summary>
internal sealed record MessageDto(
    string Id,
    string FolderId,
    string? ParentMessageId,
    string? ConversationId,
    RecipientDto From,
    IReadOnlyList<RecipientDto> To,
    IReadOnlyList<RecipientDto> Cc,
    string Subject,
    string Preview,
    string ReceivedUtc,
    string? SentUtc,
    bool Read,
    bool Flagged);

/// <summary>
/// A null NextCursor is still emitted, as "nextCursor": null, under these serializer options.
/// </summary>
internal sealed record MessageListResponse(IReadOnlyList<MessageDto> Messages, string? NextCursor);

/// <summary>
/// Each recipient field here is a single nullable string, unlike SendMailRequest, where To, Cc and
/// Bcc are lists of strings.
/// </summary>
internal sealed class ComposeMessageDto
{
    public string? To { get; set; }
    public string? Cc { get; set; }
    public string? Bcc { get; set; }
    public string? Subject { get; set; }
    public string? Body { get; set; }
}

internal sealed class PatchMessageRequest
{
    public bool? Read { get; set; }
    public bool? Flagged { get; set; }
}

internal sealed class MoveMessageRequest
{
    /// <summary>
    /// Defaults to "", so a body without destinationFolderId yields an empty string rather than
    /// null.
    /// </summary>
    public string DestinationFolderId { get; set; } = "";
}

internal sealed class SendMailRequest
{
    /// <summary>
    /// To defaults to an empty array, so an omitted to gives an empty list rather than null, while
    /// Cc, Bcc and AttachmentIds stay null when omitted.
    /// </summary>
    public IReadOnlyList<string> To { get; set; } = System.Array.Empty<string>();
    public IReadOnlyList<string>? Cc { get; set; }
    public IReadOnlyList<string>? Bcc { get; set; }
    public string Subject { get; set; } = "";
    public string  Body { get; set; } = "";
    public string? ReplyToMessageId { get; set; }
    public IReadOnlyList<string>? AttachmentIds { get; set; }
}

/// <summary>
/// With the camelCase policy the properties are written as messageId and sentFolderMessageId.
/// </summary>
internal sealed record SendMailResponse(string MessageId, string SentFolderMessageId);
internal sealed record BodyResponse(string ContentType, string Content);

internal sealed record AttachmentDto(string Id, string FileName, string ContentType, long SizeBytes);
internal sealed record AttachmentListResponse(IReadOnlyList<AttachmentDto> Attachments);
/// <summary>
/// The attachment bytes travel as base64 text inside the JSON, so every 3 bytes of content take 4
/// characters, and a 3,000-byte file arrives as a 4,000-character string.
/// </summary>
internal sealed record AddAttachmentRequest(string FileName, string ContentType, string ContentBase64);

/// <summary>
/// Each of the eight members is a plain string serialized under its camelCase name, for example
/// MessageBody as messageBody and DeviceTokens as deviceTokens.
/// </summary>
internal sealed record WellKnownMail(
    string Folders, string Messages, string MessageBody, string Drafts, string Send,
    string DomainAllowlist, string DeviceTokens, string Events);

internal sealed record DeltaItemDto(string Id, bool Deleted, MessageDto? Message);
internal sealed record DeltaResponse(IReadOnlyList<DeltaItemDto> Items, string DeltaToken);

internal sealed record CalendarEventDto(
    string Id, string Subject, string? Body, string Start, string? End, bool IsAllDay,
    string? Location, IReadOnlyList<CalendarAttendeeDto> Attendees,
    string MeetingStatus, string? ResponseStatus, string? OrganizerAddress, string CreatedUtc);
internal sealed record CalendarAttendeeDto(RecipientDto Recipient, string Type, string? ResponseStatus);
internal sealed record EventListResponse(IReadOnlyList<CalendarEventDto> Events);

internal sealed class CreateEventRequest
{
    public string Subject { get; set; } = "";
    public string? Body { get; set; }
    /// <summary>
    /// Start defaults to "" while End stays null when omitted, and both are carried as raw strings
    /// that nothing in these types parses.
    /// </summary>
    public string Start { get; set; } = "";
    public string? End { get; set; }
    public bool IsAllDay { get; set; }
    public string? Location { get; set; }
    public IReadOnlyList<CalendarAttendeeDto>? Attendees { get; set; }
}

/// <summary>
/// As with PatchMailboxRequest, every field is nullable, so an omitted property stays null and can
/// be told apart from an explicit value.
/// </summary>
internal sealed class PatchEventRequest
{
    public string? Subject { get; set; }
    public string? Body { get; set; }
    public string? Start { get; set; }
    public string? End { get; set; }
    public bool? IsAllDay { get; set; }
    public string? Location { get; set; }
    /// <summary>
    /// A null Attendees means the property was omitted, while an explicit [] deserializes to an
    /// empty list, so the two cases remain distinguishable.
    /// </summary>
    public IReadOnlyList<CalendarAttendeeDto>? Attendees { get; set; }
}

internal sealed class FolderCreateRequest
{
    public string DisplayName { get; set; } = "";
}

internal sealed class FolderPatchRequest
{
    public string? DisplayName { get; set; }
}

internal sealed record AllowlistResponse(IReadOnlyList<string> Domains);

internal sealed class AllowlistPutRequest
{
    /// <summary>
    /// Defaults to an empty array, so a body without domains yields an empty list rather than null.
    /// </summary>
    public IReadOnlyList<string> Domains { get; set; } = System.Array.Empty<string>();
}

internal sealed record AliasesResponse(IReadOnlyList<string> Addresses);

internal sealed class AliasesPutRequest
{
    /// <summary>
    /// Defaults to an empty array, so a body without addresses yields an empty list rather than
    /// null.
    /// </summary>
    public IReadOnlyList<string> Addresses { get; set; } = System.Array.Empty<string>();
}

internal sealed record MailboxRequestDto(
    string Id,
    string Email,
    string Purpose,
    string Status,
    string? Reason,
    string? ResponseMessage,
    string CreatedAt,
    string? ReviewedAt);

internal sealed record MailboxRequestListResponse(IReadOnlyList<MailboxRequestDto> Items, string? NextCursor);

internal sealed record MailDomainDto(
    string Id,
    string Domain,
    string Visibility,
    string? DefaultDisplayName,
    int MaxMailboxes,
    int MaxStorageBytesPerMailbox,
    int? RetentionDays);

internal sealed record MailDomainListResponse(IReadOnlyList<MailDomainDto> Items);

internal sealed class PutMailDomainRequest
{
    public string? DefaultDisplayName { get; set; }
    public string Visibility { get; set; } = "";
    /// <summary>
    /// MaxMailboxes and MaxStorageBytesPerMailbox are plain ints, so an omitted property
    /// deserializes to 0.
    /// </summary>
    public int MaxMailboxes { get; set; }
    public int MaxStorageBytesPerMailbox { get; set; }
    /// <summary>
    /// Stays null when omitted, so it can be told apart from an explicit 0, unlike the two int
    /// limits above.
    /// </summary>
    public int? RetentionDays { get; set; }
}

internal sealed class CreateMailboxRequestBody
{
    public string Email { get; set; } = "";
    public string Purpose { get; set; } = "";
}

internal sealed class OutboundStatusResponse
{
    public bool SkipSmtp { get; set; }
    public string PlatformPrincipal { get; set; } = "";
    public bool PlatformCredentialPresent { get; set; }
    public string DefaultFromAddress { get; set; } = "";
    public int SendSuccesses { get; set; }
    public int SendFailures { get; set; }
}

internal sealed record OutboundProbeRequest(string To);
/// <summary>
/// Error is non-nullable while Diagnostic may be null, and a null Diagnostic is written out as an
/// explicit null.
/// </summary>
internal sealed record OutboundProbeResponse(
    string To,
    string From,
    bool AuthError,
    bool SkipSmtp,
    string Error,
    int AltcpCode,
    bool UserNotFoundNatds,
    string? Diagnostic);

/// <summary>System.Text.Json source-gen context (CA1869 — no reflection at request time).</summary>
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
[JsonSerializable(typeof(WellKnownMail))]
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
internal sealed partial class MailJsonContext : JsonSerializerContext
{
}
