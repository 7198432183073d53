/*
 * Builds the Protocol Buffers file descriptor for a set of command, request and response message
 * types, and exposes it through one static property. The static constructor decodes an embedded
 * serialized descriptor and resolves it against four imported descriptors: the Timestamp, Wrappers
 * and Any well-known types and SettingsModelsReflection. It then binds each listed message class,
 * with its parser and property names, to that schema. Reflection-based protobuf features read the
 * resulting object, such as JSON formatting or Any packing and unpacking, and they can reach it
 * only after the static constructor has completed.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Elvitia.Protos.V1 {

  /// <summary>Holder for reflection information generated from Protos/V1/Models/CommandModels.proto</summary>
  public static partial class CommandModelsReflection {

    #region Descriptor
    /// <summary>File descriptor for Protos/V1/Models/CommandModels.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Reading this property makes the runtime run the static constructor first, so the value is
      // already built by the time it is returned. If construction threw, every access raises
      // TypeInitializationException instead of returning null.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only in the static constructor and never reassigned, so all callers share one
    /// descriptor instance for the lifetime of the application domain.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs this once, before the first static member access, and it is thread-safe.
    /// The order matters: the bytes are decoded first, then the descriptor is built from them.
    /// Touching the four dependency Descriptor properties during the build triggers their own
    /// static initializers.
    /// </summary>
    static CommandModelsReflection() {
      // The Base64 text is split into short literals that string.Concat joins back into one string
      // before decoding. The decoded bytes are the serialized descriptor that FromGeneratedCode
      // parses. Any change to a single character alters those bytes. Malformed Base64 throws
      // FormatException here, and valid Base64 that no longer matches the class list below fails
      // during the build. Either failure surfaces as a type initialization error on first use.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CiRQcm90b3MvVjEvTW9kZWxzL0NvbW1hbmRNb2RlbHMucHJvdG8SD2RhaXNp",
            "LnByb3Rvcy52MRofZ29vZ2xlL3Byb3RvYnVmL3RpbWVzdGFtcC5wcm90bxoe",
            "Z29vZ2xlL3Byb3RvYnVmL3dyYXBwZXJzLnByb3RvGhlnb29nbGUvcHJvdG9i",
            "dWYvYW55LnByb3RvGiVQcm90b3MvVjEvTW9kZWxzL1NldHRpbmdzTW9kZWxz",
            "LnByb3RvIpcCCgdDb21tYW5kEgwKBE5hbWUYASABKAkSMgoHTWVzc2FnZRgC",
            "IAEoCzIcLmdvb2dsZS5wcm90b2J1Zi5TdHJpbmdWYWx1ZUgAiAEBEioKB1Bh",
            "eWxvYWQYAyABKAsyFC5nb29nbGUucHJvdG9idWYuQW55SAGIAQESNAoJU2Vz",
            "c2lvbklkGAQgASgLMhwuZ29vZ2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVlSAKI",
            "AQESNAoJUmVxdWVzdElkGAUgASgLMhwuZ29vZ2xlLnByb3RvYnVmLlN0cmlu",
            "Z1ZhbHVlSAOIAQFCCgoIX01lc3NhZ2VCCgoIX1BheWxvYWRCDAoKX1Nlc3Np",
            "b25JZEIMCgpfUmVxdWVzdElkIi4KEENvbW1hbmRQYXJhbWV0ZXISCwoDS2V5",
            "GAEgASgJEg0KBVZhbHVlGAIgASgJIj8KEEhlYXJ0YmVhdFJlcXVlc3QSKwoI",
            "U2V0dGluZ3MYASABKAsyGS5kYWlzaS5wcm90b3MudjEuU2V0dGluZ3MiYQoS",
            "RW52aXJvbm1lbnRSZXF1ZXN0EhcKD09wZXJhdGluZ1N5c3RlbRgBIAEoCRIe",
            "ChZPcGVyYXRpbmdTeXN0ZW1WZXJzaW9uGAIgASgJEhIKCkFwcFZlcnNpb24Y",
            "AyABKAkinQEKFVVwZGF0ZVJlcXVpcmVkUmVxdWVzdBI1CgpIb3N0QXBwVXJs",
            "GAEgASgLMhwuZ29vZ2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVlSACIAQESMgoH",
            "Q2hhbm5lbBgCIAEoCzIcLmdvb2dsZS5wcm90b2J1Zi5TdHJpbmdWYWx1ZUgB",
            "iAEBQg0KC19Ib3N0QXBwVXJsQgoKCF9DaGFubmVsIj4KDk1vdmVPcmNSZXF1",
            "ZXN0Eg4KBkRvbWFpbhgBIAEoCRIMCgRQb3J0GAIgASgFEg4KBlVzZVNTTBgD",
            "IAEoCCJNChJTaG93TWVzc2FnZVJlcXVlc3QSCgoCSWQYASABKAkSKwoFUGFy",
            "dHMYAiADKAsyHC5kYWlzaS5wcm90b3MudjEuTWVzc2FnZVBhcnQiVgoTU2hv",
            "d01lc3NhZ2VSZXNwb25zZRIKCgJJZBgBIAEoCRIzCgVQYXJ0cxgCIAMoCzIk",
            "LmRhaXNpLnByb3Rvcy52MS5NZXNzYWdlUGFydFJlc3BvbnNlIhUKE0NhbmNl",
            "bFN0cmVhbVJlcXVlc3QieAoLTWVzc2FnZVBhcnQSDAoETmFtZRgBIAEoCRIN",
            "CgVMYWJlbBgCIAEoCRIsCgZWYWx1ZXMYAyADKAsyHC5nb29nbGUucHJvdG9i",
            "dWYuU3RyaW5nVmFsdWUSDAoEVHlwZRgEIAEoCRIQCghPcHRpb25hbBgFIAEo",
            "CCJRChNNZXNzYWdlUGFydFJlc3BvbnNlEgwKBE5hbWUYASABKAkSLAoGVmFs",
            "dWVzGAIgAygLMhwuZ29vZ2xlLnByb3RvYnVmLlN0cmluZ1ZhbHVlIjsKFVZl",
            "Y3RvckRiQXNzaWduUmVxdWVzdBIRCglBY2NvdW50SWQYASABKAkSDwoHRmls",
            "ZUlkcxgCIAMoCSIrChZWZWN0b3JEYlJlbGVhc2VSZXF1ZXN0EhEKCUFjY291",
            "bnRJZBgBIAEoCSJZChhQZWVyU2hhcmRUcmFuc2ZlclJlcXVlc3QSDwoHU2hh",
            "cmRJZBgBIAEoCRIUCgxUYXJnZXRIb3N0SXAYAiABKAkSFgoOVGFyZ2V0SG9z",
            "dFBvcnQYAyABKAUilAEKEkV4ZWN1dGVUb29sUmVxdWVzdBIOCgZUb29sSWQY",
            "ASABKAkSLgoKUGFyYW1ldGVycxgCIAMoCzIaLmRhaXNpLnByb3Rvcy52MS5U",
            "b29sUGFyYW0SGAoQUmVxdWVzdGluZ0hvc3RJZBgDIAEoCRIRCglTZXNzaW9u",
            "SWQYBCABKAkSEQoJUmVxdWVzdElkGAUgASgJIigKCVRvb2xQYXJhbRIMCgRO",
            "YW1lGAEgASgJEg0KBVZhbHVlGAIgASgJInkKE0V4ZWN1dGVUb29sUmVzcG9u",
            "c2USDwoHU3VjY2VzcxgBIAEoCBIOCgZPdXRwdXQYAiABKAkSFAoMRXJyb3JN",
            "ZXNzYWdlGAMgASgJEhUKDU91dHB1dE1lc3NhZ2UYBCABKAkSFAoMT3V0cHV0",
            "Rm9ybWF0GAUgASgJIj8KFERvd25sb2FkTW9kZWxSZXF1ZXN0EicKBU1vZGVs",
            "GAEgASgLMhguZGFpc2kucHJvdG9zLnYxLkFJTW9kZWwiPgoVRG93bmxvYWRN",
            "b2RlbFJlc3BvbnNlEg8KB1N1Y2Nlc3MYASABKAgSFAoMRXJyb3JNZXNzYWdl",
            "GAIgASgJIkoKElJlbW92ZU1vZGVsUmVxdWVzdBIPCgdNb2RlbElkGAEgASgJ",
            "EhEKCU1vZGVsTmFtZRgCIAEoCRIQCghGaWxlTmFtZRgDIAEoCSI8ChNSZW1v",
            "dmVNb2RlbFJlc3BvbnNlEg8KB1N1Y2Nlc3MYASABKAgSFAoMRXJyb3JNZXNz",
            "YWdlGAIgASgJItwBCg5NY3BTeW5jUmVxdWVzdBIRCglBY2NvdW50SWQYASAB",
            "KAkSEAoIU2VydmVySWQYAiABKAkSEQoJU2VydmVyVXJsGAMgASgJEhAKCEF1",
            "dGhUeXBlGAQgASgJEhIKCkF1dGhTZWNyZXQYBSABKAkSFAoMUmVwb3NpdG9y",
            "eUlkGAYgASgJEhcKD0NyZWF0ZWRCeVVzZXJJZBgHIAEoCRI9ChBFbmFibGVk",
            "UmVzb3VyY2VzGAggAygLMiMuZGFpc2kucHJvdG9zLnYxLk1jcEVuYWJsZWRS",
            "ZXNvdXJjZSJBChJNY3BFbmFibGVkUmVzb3VyY2USCwoDVXJpGAEgASgJEgwK",
            "BE5hbWUYAiABKAkSEAoITWltZVR5cGUYAyABKAkipQEKD01jcFN5bmNSZXNw",
            "b25zZRIQCghTZXJ2ZXJJZBgBIAEoCRIPCgdTdWNjZXNzGAIgASgIEg0KBUVy",
            "cm9yGAMgASgJEhcKD1Jlc291cmNlc1N5bmNlZBgEIAEoBRJHChNEaXNjb3Zl",
            "cmVkUmVzb3VyY2VzGAUgAygLMiouZGFpc2kucHJvdG9zLnYxLk1jcFN5bmNE",
            "aXNjb3ZlcmVkUmVzb3VyY2UiXQoZTWNwU3luY0Rpc2NvdmVyZWRSZXNvdXJj",
            "ZRILCgNVcmkYASABKAkSDAoETmFtZRgCIAEoCRIQCghNaW1lVHlwZRgDIAEo",
            "CRITCgtEZXNjcmlwdGlvbhgEIAEoCWIGcHJvdG8z"));
      // The dependency array supplies the imported descriptors that the encoded data refers to.
      // The outer GeneratedClrTypeInfo carries no enums and no extensions; its array pairs each
      // entry, by position, with a top-level message in the schema. In each entry, the first name
      // array pairs by position with that message's fields; for example, "Key" and "Value" map to
      // CommandParameter's two fields. CancelStreamRequest has a null list, so it has no fields.
      // The second array names oneofs; for Command and UpdateRequiredRequest these repeat field
      // names, giving those fields tracked presence. Reordering any entry misbinds properties.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.WrappersReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.AnyReflection.Descriptor, global::Elvitia.Protos.V1.SettingsModelsReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.Command), global::Elvitia.Protos.V1.Command.Parser, new[]{ "Name", "Message", "Payload", "SessionId", "RequestId" }, new[]{ "Message", "Payload", "SessionId", "RequestId" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.CommandParameter), global::Elvitia.Protos.V1.CommandParameter.Parser, new[]{ "Key", "Value" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.HeartbeatRequest), global::Elvitia.Protos.V1.HeartbeatRequest.Parser, new[]{ "Settings" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.EnvironmentRequest), global::Elvitia.Protos.V1.EnvironmentRequest.Parser, new[]{ "OperatingSystem", "OperatingSystemVersion", "AppVersion" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.UpdateRequiredRequest), global::Elvitia.Protos.V1.UpdateRequiredRequest.Parser, new[]{ "HostAppUrl", "Channel" }, new[]{ "HostAppUrl", "Channel" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.MoveOrcRequest), global::Elvitia.Protos.V1.MoveOrcRequest.Parser, new[]{ "Domain", "Port", "UseSSL" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.ShowMessageRequest), global::Elvitia.Protos.V1.ShowMessageRequest.Parser, new[]{ "Id", "Parts" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.ShowMessageResponse), global::Elvitia.Protos.V1.ShowMessageResponse.Parser, new[]{ "Id", "Parts" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.CancelStreamRequest), global::Elvitia.Protos.V1.CancelStreamRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.MessagePart), global::Elvitia.Protos.V1.MessagePart.Parser, new[]{ "Name", "Label", "Values", "Type", "Optional" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.MessagePartResponse), global::Elvitia.Protos.V1.MessagePartResponse.Parser, new[]{ "Name", "Values" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.VectorDbAssignRequest), global::Elvitia.Protos.V1.VectorDbAssignRequest.Parser, new[]{ "AccountId", "FileIds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.VectorDbReleaseRequest), global::Elvitia.Protos.V1.VectorDbReleaseRequest.Parser, new[]{ "AccountId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.PeerShardTransferRequest), global::Elvitia.Protos.V1.PeerShardTransferRequest.Parser, new[]{ "ShardId", "TargetHostIp", "TargetHostPort" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.ExecuteToolRequest), global::Elvitia.Protos.V1.ExecuteToolRequest.Parser, new[]{ "ToolId", "Parameters", "RequestingHostId", "SessionId", "RequestId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.ToolParam), global::Elvitia.Protos.V1.ToolParam.Parser, new[]{ "Name", "Value" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.ExecuteToolResponse), global::Elvitia.Protos.V1.ExecuteToolResponse.Parser, new[]{ "Success", "Output", "ErrorMessage", "OutputMessage", "OutputFormat" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.DownloadModelRequest), global::Elvitia.Protos.V1.DownloadModelRequest.Parser, new[]{ "Model" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.DownloadModelResponse), global::Elvitia.Protos.V1.DownloadModelResponse.Parser, new[]{ "Success", "ErrorMessage" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.RemoveModelRequest), global::Elvitia.Protos.V1.RemoveModelRequest.Parser, new[]{ "ModelId", "ModelName", "FileName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.RemoveModelResponse), global::Elvitia.Protos.V1.RemoveModelResponse.Parser, new[]{ "Success", "ErrorMessage" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.McpSyncRequest), global::Elvitia.Protos.V1.McpSyncRequest.Parser, new[]{ "AccountId", "ServerId", "ServerUrl", "AuthType", "AuthSecret", "RepositoryId", "CreatedByUserId", "EnabledResources" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.McpEnabledResource), global::Elvitia.Protos.V1.McpEnabledResource.Parser, new[]{ "Uri", "Name", "MimeType" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.McpSyncResponse), global::Elvitia.Protos.V1.McpSyncResponse.Parser, new[]{ "ServerId", "Success", "Error", "ResourcesSynced", "DiscoveredResources" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.McpSyncDiscoveredResource), global::Elvitia.Protos.V1.McpSyncDiscoveredResource.Parser, new[]{ "Uri", "Name", "MimeType", "Description" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
