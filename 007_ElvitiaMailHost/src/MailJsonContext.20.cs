/*
 * Declares a System.Text.Json source-generated serializer context for the mail host's request and
 * response types, so their serialization metadata is produced at compile time instead of being
 * found by reflection at run time. A type must be listed in a JsonSerializable attribute for this
 * context to supply its metadata. The generic list of MemberDto is registered on its own, apart
 * from MemberDto, so that a bare collection can be read or written as the top-level JSON value.
 * The class body stays empty because the source generator fills in the other half of this partial
 * class.
 */
using System.Text.Json.Serialization;

namespace Elvitia.Mail.Host;

// Camel-case naming applies to every type listed below, in both directions. A property named
// MessageId is written as "messageId", and incoming JSON is matched by that same camel-cased name.
// Changing the policy here renames the fields of all these payloads at once.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(HealthResponse))]
[JsonSerializable(typeof(ProblemPayload))]
// Super-admin user management (P18).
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
// Folder write + privacy admin (P26-27).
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
// M100 (P9): super-admin outbound-deliverability management.
[JsonSerializable(typeof(OutboundStatusResponse))]
[JsonSerializable(typeof(OutboundProbeRequest))]
[JsonSerializable(typeof(OutboundProbeResponse))]
internal sealed partial class MailJsonContext : JsonSerializerContext;
