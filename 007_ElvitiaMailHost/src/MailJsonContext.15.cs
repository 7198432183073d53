/*
 * Supplies compile-time System.Text.Json metadata for the request and response types listed on the
 * context class, so they can be serialized and deserialized without runtime reflection. The source
 * generator fills in the partial class body, and every listed type shares one set of options.
 * Types these listed types reach through their properties get metadata too, but a type used on its
 * own as the top-level value must be listed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Elvitia.Mail.Host;
using Elvitia.Mail.Store;
using Microsoft.Net.Http.Headers;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Elvitia.Mail.Host;

// CamelCase naming turns a property such as MailboxId into the JSON name "mailboxId", for both
// writing and reading. IReadOnlyList<MemberDto> has its own entry so a bare member list can be the
// top-level payload. A new request or response type passed directly through this context needs its
// own JsonSerializable line here.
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
internal sealed partial class MailJsonContext : JsonSerializerContext;
