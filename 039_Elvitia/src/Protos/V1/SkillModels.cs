#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Messages
namespace Elvitia.Protos.V1 {

  /// <summary>Holder for reflection information generated from Protos/V1/Models/SkillModels.proto</summary>
  public static class SkillModelsReflection {

    #region Descriptor
    /// <summary>File descriptor for Protos/V1/Models/SkillModels.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the descriptor set by the static constructor. The runtime runs that constructor
      // before this getter is first used, so callers never see the field unset unless construction
      // threw.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned exactly once, in the static constructor, and never written anywhere else in this
    /// class. The reflection data for every message type in the table hangs off this one instance.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs once per application domain, before the first access to Descriptor. If it throws, for
    /// example on bad input to FromBase64String or FromGeneratedCode, the exception surfaces as a
    /// TypeInitializationException, and every later access to the class fails the same way.
    /// </summary>
    static SkillModelsReflection() {
      // The string pieces are joined first and the result is decoded from base64 into the
      // serialized descriptor bytes. Editing any piece by hand changes those bytes and breaks
      // either the descriptor or its match with the type table below.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CiJQcm90b3MvVjEvTW9kZWxzL1NraWxsTW9kZWxzLnByb3RvEg9kYWlzaS5w",
            "cm90b3MudjEaH2dvb2dsZS9wcm90b2J1Zi90aW1lc3RhbXAucHJvdG8i6wMK",
            "CVNraWxsSW5mbxIKCgJJZBgBIAEoCRIRCglBY2NvdW50SWQYAiABKAkSDAoE",
            "TmFtZRgDIAEoCRITCgtEZXNjcmlwdGlvbhgEIAEoCRIYChBTaG9ydERlc2Ny",
            "aXB0aW9uGAUgASgJEg4KBkF1dGhvchgGIAEoCRIPCgdWZXJzaW9uGAcgASgJ",
            "Eg8KB0ljb25VcmwYCCABKAkSGgoSUmVxdWlyZWRUb29sR3JvdXBzGAkgAygJ",
            "EgwKBFRhZ3MYCiADKAkSEgoKVmlzaWJpbGl0eRgLIAEoCRIOCgZTdGF0dXMY",
            "DCABKAkSEgoKUmV2aWV3ZWRCeRgNIAEoCRIuCgpSZXZpZXdlZEF0GA4gASgL",
            "MhouZ29vZ2xlLnByb3RvYnVmLlRpbWVzdGFtcBIXCg9SZWplY3Rpb25SZWFz",
            "b24YDyABKAkSLQoJQ3JlYXRlZEF0GBAgASgLMhouZ29vZ2xlLnByb3RvYnVm",
            "LlRpbWVzdGFtcBItCglVcGRhdGVkQXQYESABKAsyGi5nb29nbGUucHJvdG9i",
            "dWYuVGltZXN0YW1wEhUKDURvd25sb2FkQ291bnQYEiABKAUSHAoUU3lzdGVt",
            "UHJvbXB0VGVtcGxhdGUYEyABKAkSEgoKSXNSZXF1aXJlZBgUIAEoCCKVAQoP",
            "U2tpbGxSZXZpZXdJbmZvEgoKAklkGAEgASgJEg8KB1NraWxsSWQYAiABKAkS",
            "FQoNUmV2aWV3ZXJFbWFpbBgDIAEoCRIOCgZTdGF0dXMYBCABKAkSDwoHQ29t",
            "bWVudBgFIAEoCRItCglUaW1lc3RhbXAYBiABKAsyGi5nb29nbGUucHJvdG9i",
            "dWYuVGltZXN0YW1wIi4KGUdldFNraWxsc0J5QWNjb3VudFJlcXVlc3QSEQoJ",
            "QWNjb3VudElkGAEgASgJIkgKGkdldFNraWxsc0J5QWNjb3VudFJlc3BvbnNl",
            "EioKBlNraWxscxgBIAMoCzIaLmRhaXNpLnByb3Rvcy52MS5Ta2lsbEluZm8i",
            "IQoTR2V0U2tpbGxCeUlkUmVxdWVzdBIKCgJJZBgBIAEoCSJBChRHZXRTa2ls",
            "bEJ5SWRSZXNwb25zZRIpCgVTa2lsbBgBIAEoCzIaLmRhaXNpLnByb3Rvcy52",
            "MS5Ta2lsbEluZm8i8gEKEkNyZWF0ZVNraWxsUmVxdWVzdBIRCglBY2NvdW50",
            "SWQYASABKAkSDAoETmFtZRgCIAEoCRITCgtEZXNjcmlwdGlvbhgDIAEoCRIY",
            "ChBTaG9ydERlc2NyaXB0aW9uGAQgASgJEg4KBkF1dGhvchgFIAEoCRIPCgdW",
            "ZXJzaW9uGAYgASgJEg8KB0ljb25VcmwYByABKAkSGgoSUmVxdWlyZWRUb29s",
            "R3JvdXBzGAggAygJEgwKBFRhZ3MYCSADKAkSEgoKVmlzaWJpbGl0eRgKIAEo",
            "CRIcChRTeXN0ZW1Qcm9tcHRUZW1wbGF0ZRgLIAEoCSJAChNDcmVhdGVTa2ls",
            "bFJlc3BvbnNlEikKBVNraWxsGAEgASgLMhouZGFpc2kucHJvdG9zLnYxLlNr",
            "aWxsSW5mbyI/ChJVcGRhdGVTa2lsbFJlcXVlc3QSKQoFU2tpbGwYASABKAsy",
            "Gi5kYWlzaS5wcm90b3MudjEuU2tpbGxJbmZvIkAKE1VwZGF0ZVNraWxsUmVz",
            "cG9uc2USKQoFU2tpbGwYASABKAsyGi5kYWlzaS5wcm90b3MudjEuU2tpbGxJ",
            "bmZvIh8KHUdldFBlbmRpbmdSZXZpZXdTa2lsbHNSZXF1ZXN0IkwKHkdldFBl",
            "bmRpbmdSZXZpZXdTa2lsbHNSZXNwb25zZRIqCgZTa2lsbHMYASADKAsyGi5k",
            "YWlzaS5wcm90b3MudjEuU2tpbGxJbmZvImMKGENyZWF0ZVNraWxsUmV2aWV3",
            "UmVxdWVzdBIPCgdTa2lsbElkGAEgASgJEhUKDVJldmlld2VyRW1haWwYAiAB",
            "KAkSDgoGU3RhdHVzGAMgASgJEg8KB0NvbW1lbnQYBCABKAkiTQoZQ3JlYXRl",
            "U2tpbGxSZXZpZXdSZXNwb25zZRIwCgZSZXZpZXcYASABKAsyIC5kYWlzaS5w",
            "cm90b3MudjEuU2tpbGxSZXZpZXdJbmZvIikKFkdldFNraWxsUmV2aWV3c1Jl",
            "cXVlc3QSDwoHU2tpbGxJZBgBIAEoCSJMChdHZXRTa2lsbFJldmlld3NSZXNw",
            "b25zZRIxCgdSZXZpZXdzGAEgAygLMiAuZGFpc2kucHJvdG9zLnYxLlNraWxs",
            "UmV2aWV3SW5mbyIaChhHZXRSZXF1aXJlZFNraWxsc1JlcXVlc3QiRwoZR2V0",
            "UmVxdWlyZWRTa2lsbHNSZXNwb25zZRIqCgZTa2lsbHMYASADKAsyGi5kYWlz",
            "aS5wcm90b3MudjEuU2tpbGxJbmZvYgZwcm90bzM="));
      // FromGeneratedCode parses the bytes and cross-links them with the dependency array and the
      // type table. The Timestamp descriptor is listed so that references to that well-known type
      // resolve. The outer entry passes null for enums and extensions. Its eighteen entries must
      // follow the order in which the descriptor declares its messages, and each name array must
      // follow field order. The four trailing nulls on each entry mean no oneofs, nested enums,
      // extensions or nested types.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.SkillInfo), global::Elvitia.Protos.V1.SkillInfo.Parser, new[]{ "Id", "AccountId", "Name", "Description", "ShortDescription", "Author", "Version", "IconUrl", "RequiredToolGroups", "Tags", "Visibility", "Status", "ReviewedBy", "ReviewedAt", "RejectionReason", "CreatedAt", "UpdatedAt", "DownloadCount", "SystemPromptTemplate", "IsRequired" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.SkillReviewInfo), global::Elvitia.Protos.V1.SkillReviewInfo.Parser, new[]{ "Id", "SkillId", "ReviewerEmail", "Status", "Comment", "Timestamp" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.GetSkillsByAccountRequest), global::Elvitia.Protos.V1.GetSkillsByAccountRequest.Parser, new[]{ "AccountId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.GetSkillsByAccountResponse), global::Elvitia.Protos.V1.GetSkillsByAccountResponse.Parser, new[]{ "Skills" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.GetSkillByIdRequest), global::Elvitia.Protos.V1.GetSkillByIdRequest.Parser, new[]{ "Id" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.GetSkillByIdResponse), global::Elvitia.Protos.V1.GetSkillByIdResponse.Parser, new[]{ "Skill" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.CreateSkillRequest), global::Elvitia.Protos.V1.CreateSkillRequest.Parser, new[]{ "AccountId", "Name", "Description", "ShortDescription", "Author", "Version", "IconUrl", "RequiredToolGroups", "Tags", "Visibility", "SystemPromptTemplate" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.CreateSkillResponse), global::Elvitia.Protos.V1.CreateSkillResponse.Parser, new[]{ "Skill" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.UpdateSkillRequest), global::Elvitia.Protos.V1.UpdateSkillRequest.Parser, new[]{ "Skill" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.UpdateSkillResponse), global::Elvitia.Protos.V1.UpdateSkillResponse.Parser, new[]{ "Skill" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.GetPendingReviewSkillsRequest), global::Elvitia.Protos.V1.GetPendingReviewSkillsRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.GetPendingReviewSkillsResponse), global::Elvitia.Protos.V1.GetPendingReviewSkillsResponse.Parser, new[]{ "Skills" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.CreateSkillReviewRequest), global::Elvitia.Protos.V1.CreateSkillReviewRequest.Parser, new[]{ "SkillId", "ReviewerEmail", "Status", "Comment" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.CreateSkillReviewResponse), global::Elvitia.Protos.V1.CreateSkillReviewResponse.Parser, new[]{ "Review" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.GetSkillReviewsRequest), global::Elvitia.Protos.V1.GetSkillReviewsRequest.Parser, new[]{ "SkillId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.GetSkillReviewsResponse), global::Elvitia.Protos.V1.GetSkillReviewsResponse.Parser, new[]{ "Reviews" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.GetRequiredSkillsRequest), global::Elvitia.Protos.V1.GetRequiredSkillsRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.GetRequiredSkillsResponse), global::Elvitia.Protos.V1.GetRequiredSkillsResponse.Parser, new[]{ "Skills" }, null, null, null, null)
          }));
    }
    #endregion

  }

  /// <summary>
  /// ─────────────────────────────────────────────
  /// AgentSkill Messages
  /// ─────────────────────────────────────────────
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class SkillInfo : pb::IMessage<SkillInfo>
      , pb::IBufferMessage
  {
    /// <summary>
    /// One parser exists per message type and is created when SkillInfo is first initialized. For
    /// each parse the lambda makes a fresh empty SkillInfo and the input is merged into it, so
    /// parsed results never share an instance. The reflection table passes this same parser, along
    /// with SkillInfo's twenty property names, to the descriptor.
    /// </summary>
    private static readonly pb::MessageParser<SkillInfo> _parser = new pb::MessageParser<SkillInfo>(() => new SkillInfo());

    /// <summary>
    /// DebuggerNonUserCode lets a debugger set to Just My Code step over this accessor. Parser is
    /// read-only and returns the same static instance on every call, so callers use it directly, as
    /// in SkillInfo.Parser.ParseFrom(bytes).
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<SkillInfo> Parser { get { return _parser; } }
  }

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class SkillReviewInfo : pb::IMessage<SkillReviewInfo>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Follows the same pattern as SkillInfo: every parse starts from a new SkillReviewInfo made by
    /// the lambda. Its reflection entry lists six properties in field order: Id, SkillId,
    /// ReviewerEmail, Status, Comment and Timestamp.
    /// </summary>
    private static readonly pb::MessageParser<SkillReviewInfo> _parser = new pb::MessageParser<SkillReviewInfo>(() => new SkillReviewInfo());

    /// <summary>
    /// Returns the shared parser that the reflection table registered for SkillReviewInfo.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<SkillReviewInfo> Parser { get { return _parser; } }
  }

  /// <summary>
  /// ─────────────────────────────────────────────
  /// Request / Response Wrappers
  /// ─────────────────────────────────────────────
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class GetSkillsByAccountRequest : pb::IMessage<GetSkillsByAccountRequest>
      , pb::IBufferMessage
  {
    /// <summary>
    /// GetSkillsByAccountRequest carries only AccountId, according to its reflection entry. The
    /// parser builds a new empty request per call, so input without that field yields a request
    /// whose AccountId keeps its default value.
    /// </summary>
    private static readonly pb::MessageParser<GetSkillsByAccountRequest> _parser = new pb::MessageParser<GetSkillsByAccountRequest>(() => new GetSkillsByAccountRequest());

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<GetSkillsByAccountRequest> Parser { get { return _parser; } }
  }

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class GetSkillsByAccountResponse : pb::IMessage<GetSkillsByAccountResponse>
      , pb::IBufferMessage
  {
    /// <summary>
    /// The response to the account lookup exposes a single property, Skills. Each request and each
    /// response has its own type, so each keeps a separate parser and descriptor entry even where
    /// two shapes match.
    /// </summary>
    private static readonly pb::MessageParser<GetSkillsByAccountResponse> _parser = new pb::MessageParser<GetSkillsByAccountResponse>(() => new GetSkillsByAccountResponse());

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<GetSkillsByAccountResponse> Parser { get { return _parser; } }
  }

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class GetSkillByIdRequest : pb::IMessage<GetSkillByIdRequest>
      , pb::IBufferMessage
  {
    /// <summary>
    /// GetSkillByIdRequest lists a single property, Id, in the reflection table.
    /// </summary>
    private static readonly pb::MessageParser<GetSkillByIdRequest> _parser = new pb::MessageParser<GetSkillByIdRequest>(() => new GetSkillByIdRequest());

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<GetSkillByIdRequest> Parser { get { return _parser; } }
  }

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class GetSkillByIdResponse : pb::IMessage<GetSkillByIdResponse>
      , pb::IBufferMessage
  {
    /// <summary>
    /// GetSkillByIdResponse lists one property, named Skill. CreateSkillResponse,
    /// UpdateSkillRequest and UpdateSkillResponse list the same single name, yet each still has its
    /// own parser and its own position in the table.
    /// </summary>
    private static readonly pb::MessageParser<GetSkillByIdResponse> _parser = new pb::MessageParser<GetSkillByIdResponse>(() => new GetSkillByIdResponse());

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<GetSkillByIdResponse> Parser { get { return _parser; } }
  }

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class CreateSkillRequest : pb::IMessage<CreateSkillRequest>
      , pb::IBufferMessage
  {
    /// <summary>
    /// CreateSkillRequest lists eleven properties. Unlike SkillInfo, it has no Id, Status,
    /// ReviewedBy, ReviewedAt, RejectionReason, CreatedAt, UpdatedAt, DownloadCount or IsRequired,
    /// so a create call cannot set any of those through this message.
    /// </summary>
    private static readonly pb::MessageParser<CreateSkillRequest> _parser = new pb::MessageParser<CreateSkillRequest>(() => new CreateSkillRequest());

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<CreateSkillRequest> Parser { get { return _parser; } }
  }

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class CreateSkillResponse : pb::IMessage<CreateSkillResponse>
      , pb::IBufferMessage
  {
    /// <summary>
    /// CreateSkillResponse returns its result under the single property Skill.
    /// </summary>
    private static readonly pb::MessageParser<CreateSkillResponse> _parser = new pb::MessageParser<CreateSkillResponse>(() => new CreateSkillResponse());

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<CreateSkillResponse> Parser { get { return _parser; } }
  }

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class UpdateSkillRequest : pb::IMessage<UpdateSkillRequest>
      , pb::IBufferMessage
  {
    /// <summary>
    /// UpdateSkillRequest lists only Skill. An update therefore carries a whole skill message
    /// rather than the field-by-field shape that CreateSkillRequest uses.
    /// </summary>
    private static readonly pb::MessageParser<UpdateSkillRequest> _parser = new pb::MessageParser<UpdateSkillRequest>(() => new UpdateSkillRequest());

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<UpdateSkillRequest> Parser { get { return _parser; } }
  }

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class UpdateSkillResponse : pb::IMessage<UpdateSkillResponse>
      , pb::IBufferMessage
  {
    /// <summary>
    /// UpdateSkillResponse mirrors its request and lists only Skill.
    /// </summary>
    private static readonly pb::MessageParser<UpdateSkillResponse> _parser = new pb::MessageParser<UpdateSkillResponse>(() => new UpdateSkillResponse());

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<UpdateSkillResponse> Parser { get { return _parser; } }
  }

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class GetPendingReviewSkillsRequest : pb::IMessage<GetPendingReviewSkillsRequest>
      , pb::IBufferMessage
  {
    /// <summary>
    /// GetPendingReviewSkillsRequest passes null for its property names in the reflection table, so
    /// it declares no properties. A parse still returns a new instance made by the lambda.
    /// </summary>
    private static readonly pb::MessageParser<GetPendingReviewSkillsRequest> _parser = new pb::MessageParser<GetPendingReviewSkillsRequest>(() => new GetPendingReviewSkillsRequest());

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<GetPendingReviewSkillsRequest> Parser { get { return _parser; } }
  }

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class GetPendingReviewSkillsResponse : pb::IMessage<GetPendingReviewSkillsResponse>
      , pb::IBufferMessage
  {
    /// <summary>
    /// This response lists one property, Skills.
    /// </summary>
    private static readonly pb::MessageParser<GetPendingReviewSkillsResponse> _parser = new pb::MessageParser<GetPendingReviewSkillsResponse>(() => new GetPendingReviewSkillsResponse());

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<GetPendingReviewSkillsResponse> Parser { get { return _parser; } }
  }

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class CreateSkillReviewRequest : pb::IMessage<CreateSkillReviewRequest>
      , pb::IBufferMessage
  {
    /// <summary>
    /// CreateSkillReviewRequest lists SkillId, ReviewerEmail, Status and Comment. The Id and
    /// Timestamp appear only on SkillReviewInfo, so this request does not carry them.
    /// </summary>
    private static readonly pb::MessageParser<CreateSkillReviewRequest> _parser = new pb::MessageParser<CreateSkillReviewRequest>(() => new CreateSkillReviewRequest());

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<CreateSkillReviewRequest> Parser { get { return _parser; } }
  }

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class CreateSkillReviewResponse : pb::IMessage<CreateSkillReviewResponse>
      , pb::IBufferMessage
  {
    /// <summary>
    /// CreateSkillReviewResponse lists one property, Review, where the skill responses use Skill.
    /// </summary>
    private static readonly pb::MessageParser<CreateSkillReviewResponse> _parser = new pb::MessageParser<CreateSkillReviewResponse>(() => new CreateSkillReviewResponse());

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<CreateSkillReviewResponse> Parser { get { return _parser; } }
  }

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class GetSkillReviewsRequest : pb::IMessage<GetSkillReviewsRequest>
      , pb::IBufferMessage
  {
    /// <summary>
    /// GetSkillReviewsRequest selects by SkillId, the same property name that SkillReviewInfo uses
    /// to point to its skill.
    /// </summary>
    private static readonly pb::MessageParser<GetSkillReviewsRequest> _parser = new pb::MessageParser<GetSkillReviewsRequest>(() => new GetSkillReviewsRequest());

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<GetSkillReviewsRequest> Parser { get { return _parser; } }
  }

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class GetSkillReviewsResponse : pb::IMessage<GetSkillReviewsResponse>
      , pb::IBufferMessage
  {
    /// <summary>
    /// This response lists one property, Reviews.
    /// </summary>
    private static readonly pb::MessageParser<GetSkillReviewsResponse> _parser = new pb::MessageParser<GetSkillReviewsResponse>(() => new GetSkillReviewsResponse());

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<GetSkillReviewsResponse> Parser { get { return _parser; } }
  }

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class GetRequiredSkillsRequest : pb::IMessage<GetRequiredSkillsRequest>
      , pb::IBufferMessage
  {
    /// <summary>
    /// GetRequiredSkillsRequest, like GetPendingReviewSkillsRequest, has null property names in the
    /// reflection table and so declares no properties.
    /// </summary>
    private static readonly pb::MessageParser<GetRequiredSkillsRequest> _parser = new pb::MessageParser<GetRequiredSkillsRequest>(() => new GetRequiredSkillsRequest());

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<GetRequiredSkillsRequest> Parser { get { return _parser; } }
  }

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class GetRequiredSkillsResponse : pb::IMessage<GetRequiredSkillsResponse>
      , pb::IBufferMessage
  {
    /// <summary>
    /// This is the last entry in the reflection table. A message added after it needs a matching
    /// entry at the same position its declaration takes in the descriptor.
    /// </summary>
    private static readonly pb::MessageParser<GetRequiredSkillsResponse> _parser = new pb::MessageParser<GetRequiredSkillsResponse>(() => new GetRequiredSkillsResponse());

    /// <summary>
    /// Returns the shared static parser, the same object the reflection table registered for this
    /// type.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<GetRequiredSkillsResponse> Parser { get { return _parser; } }
  }
}
#endregion

#pragma warning restore 1591, 0612, 3021, 8981
#endregion
