/*
 * Generates System.Text.Json serialization metadata at compile time for the host's request and
 * response records, and defines four of those records. The options attribute applies camelCase
 * naming to every listed type, so a property such as SaveToSentItems appears in JSON as
 * saveToSentItems. A type missing from the JsonSerializable list gets no generated metadata from
 * this context.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Elvitia.Mail.Host;

// The source generator writes the class body from these attributes, so a new payload type needs
// its own JsonSerializable line here; the separate IReadOnlyList of MemberDto entry lets a bare
// member list serialize as a top-level value.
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

/// <summary>A message recipient: address plus optional display name.</summary>
public sealed record RecipientDto
{
    /// <summary>
    /// Being required, a JSON recipient without an address key fails deserialization instead of
    /// yielding a null Address.
    /// </summary>
    public required string Address { get; init; }
    /// <summary>
    /// An absent or null name key leaves Name null.
    /// </summary>
    public string? Name { get; init; }
}

/// <summary>Request to send a composed message.</summary>
public sealed record SendMailRequest
{
    /// <summary>
    /// The nested message is required, so a send request lacking a message object is rejected.
    /// </summary>
    public required ComposeMessageDto Message { get; init; }
    /// <summary>
    /// Not required, so an omitted saveToSentItems deserializes as false.
    /// </summary>
    public bool SaveToSentItems { get; init; }
}

/// <summary>Result of a send: the id of the stored message.</summary>
public sealed record SendMailResponse
{
    /// <summary>
    /// Required, so a response without an id key fails deserialization.
    /// </summary>
    public required string Id { get; init; }
}

/// <summary>Request to map a mail domain to an account.</summary>
public sealed record PutMailDomainRequest
{
    /// <summary>
    /// Read from the camelCase key domain.
    /// </summary>
    public required string Domain { get; init; }
    /// <summary>
    /// Read from the camelCase key accountId; both keys must be present.
    /// </summary>
    public required string AccountId { get; init; }
}
