using System.Text.Json.Serialization;
using Elvitia.Mail.Store.Models;

namespace Elvitia.Mail.Host;

// Source-generator context for the wire DTOs the host exchanges with
// the WASM client. Every top-level type the mail endpoints touch needs
// to register through this context because the host uses source-gen-only
// JSON (RuntimeFeature.IsDynamicCodeSupported = false under publish), so
// reflection-based serialization throws at runtime.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]

// Server-only shapes.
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

// Later additions.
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
internal sealed partial class MailJsonContext : JsonSerializerContext;
