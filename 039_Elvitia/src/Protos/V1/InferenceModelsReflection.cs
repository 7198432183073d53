#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Elvitia.Protos.V1 {
  /// <summary>Holder for reflection information generated from Protos/V1/Models/InferenceModels.proto</summary>
  public static class InferenceModelsReflection {

    #region Descriptor
    /// <summary>File descriptor for Protos/V1/Models/InferenceModels.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Reading this getter first makes the static constructor finish, so a caller never sees an
      // unbuilt descriptor. Every later read returns the same instance, so reference comparisons
      // between descriptors from this schema give consistent results. The property has no setter,
      // so nothing outside this class can replace the schema after it is built.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only inside the static constructor and never reassigned. If that constructor
    /// throws, the type initializer is marked failed, and every later access to this class rethrows
    /// TypeInitializationException instead of handing out a null descriptor. Callers therefore get
    /// either a complete descriptor or an exception, never a partial one.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The CLR runs this once per application domain, before the first access to any static member,
    /// and holds its type-initialization lock while doing so. Threads that arrive together on first
    /// use wait for the single build instead of each building a separate descriptor. All later
    /// accesses skip this work entirely.
    /// </summary>
    static InferenceModelsReflection() {
      // The chunks are joined before decoding, so the points where they are split mean nothing;
      // only the joined text matters. The decoded bytes are a serialized FileDescriptorProto, the
      // form FromGeneratedCode parses. A malformed chunk makes FromBase64String throw
      // FormatException, which surfaces as a type-initialization failure. The bytes and the CLR
      // type table passed below describe the same schema, so a hand edit to either one alone
      // leaves them out of step.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CiZQcm90b3MvVjEvTW9kZWxzL0luZmVyZW5jZU1vZGVscy5wcm90bxIPZGFp",
            "c2kucHJvdG9zLnYxGh9nb29nbGUvcHJvdG9idWYvdGltZXN0YW1wLnByb3Rv",
            "GhtQcm90b3MvVjEvU2VjdXJlVG9vbHMucHJvdG8imAoKFFNlbmRJbmZlcmVu",
            "Y2VSZXF1ZXN0EhEKCVNlc3Npb25JZBgBIAEoCRITCgtJbmZlcmVuY2VJZBgC",
            "IAEoCRIMCgRUZXh0GAMgASgJEjwKCVRvb2xHcm91cBgEIAEoDjIkLmRhaXNp",
            "LnByb3Rvcy52MS5JbmZlcmVuY2VUb29sR3JvdXBzSACIAQESFQoIVG9vbE5h",
            "bWUYBSABKAlIAYgBARITCgtBbnRpUHJvbXB0cxgGIAMoCRIXCgpUb2tlbnNL",
            "ZWVwGAcgASgFSAKIAQESFgoJTWF4VG9rZW5zGAggASgFSAOIAQESIAoTRGVj",
            "b2RlU3BlY2lhbFRva2VucxgJIAEoCEgEiAEBEhgKC1RlbXBlcmF0dXJlGAog",
            "ASgCSAWIAQESEQoEVG9wUBgLIAEoAkgGiAEBEhEKBFRvcEsYDCABKAVIB4gB",
            "ARIaCg1SZXBlYXRQZW5hbHR5GA0gASgCSAiIAQESEQoEU2VlZBgOIAEoBUgJ",
            "iAEBEh0KEEZyZXF1ZW5jeVBlbmFsdHkYDyABKAJICogBARIcCg9QcmVzZW5j",
            "ZVBlbmFsdHkYECABKAJIC4gBARIUCgdNaW5LZWVwGBEgASgFSAyIAQESEQoE",
            "TWluUBgSIAEoAkgNiAEBEhwKD1BlbmFsaXplTmV3bGluZRgTIAEoCEgOiAEB",
            "EhkKDFBlbmFsdHlDb3VudBgUIAEoBUgPiAEBEhcKClByZXZlbnRFT1MYFSAB",
            "KAhIEIgBARIVCghUeXBpY2FsUBgWIAEoAkgRiAEBEjUKClRoaW5rTGV2ZWwY",
            "FyABKA4yHC5kYWlzaS5wcm90b3MudjEuVGhpbmtMZXZlbHNIEogBARJCCgxP",
            "dXRwdXRGb3JtYXQYGCABKA4yJy5kYWlzaS5wcm90b3MudjEuSW5mZXJlbmNl",
            "T3V0cHV0Rm9ybWF0c0gTiAEBEhoKDUV4YW1wbGVPdXRwdXQYGSABKAlIFIgB",
            "ARIXCgpBdWRpb0lucHV0GBogASgMSBWIAQESHwoSQXVkaW9JbnB1dE1pbWVU",
            "eXBlGBsgASgJSBaIAQESFgoJRW5hYmxlVFRTGBwgASgISBeIAQESFAoHVm9p",
            "Y2VJZBgdIAEoCUgYiAEBEhgKC0ltYWdlUHJvbXB0GB4gASgJSBmIAQESGAoL",
            "VmlkZW9Qcm9tcHQYHyABKAlIGogBAUIMCgpfVG9vbEdyb3VwQgsKCV9Ub29s",
            "TmFtZUINCgtfVG9rZW5zS2VlcEIMCgpfTWF4VG9rZW5zQhYKFF9EZWNvZGVT",
            "cGVjaWFsVG9rZW5zQg4KDF9UZW1wZXJhdHVyZUIHCgVfVG9wUEIHCgVfVG9w",
            "S0IQCg5fUmVwZWF0UGVuYWx0eUIHCgVfU2VlZEITChFfRnJlcXVlbmN5UGVu",
            "YWx0eUISChBfUHJlc2VuY2VQZW5hbHR5QgoKCF9NaW5LZWVwQgcKBV9NaW5Q",
            "QhIKEF9QZW5hbGl6ZU5ld2xpbmVCDwoNX1BlbmFsdHlDb3VudEINCgtfUHJl",
            "dmVudEVPU0ILCglfVHlwaWNhbFBCDQoLX1RoaW5rTGV2ZWxCDwoNX091dHB1",
            "dEZvcm1hdEIQCg5fRXhhbXBsZU91dHB1dEINCgtfQXVkaW9JbnB1dEIVChNf",
            "QXVkaW9JbnB1dE1pbWVUeXBlQgwKCl9FbmFibGVUVFNCCgoIX1ZvaWNlSWRC",
            "DgoMX0ltYWdlUHJvbXB0Qg4KDF9WaWRlb1Byb21wdCL/AgoVU2VuZEluZmVy",
            "ZW5jZVJlc3BvbnNlEhEKCVNlc3Npb25JZBgBIAEoCRITCgtJbmZlcmVuY2VJ",
            "ZBgCIAEoCRIKCgJJZBgDIAEoCRI1CgRUeXBlGAQgASgOMicuZGFpc2kucHJv",
            "dG9zLnYxLkluZmVyZW5jZVJlc3BvbnNlVHlwZXMSDwoHQ29udGVudBgFIAEo",
            "CRISCgpBdXRob3JSb2xlGAYgASgJEjcKBkZvcm1hdBgHIAEoDjInLmRhaXNp",
            "LnByb3Rvcy52MS5JbmZlcmVuY2VPdXRwdXRGb3JtYXRzEhkKEU1lc3NhZ2VU",
            "b2tlbkNvdW50GAggASgFEhkKEVNlc3Npb25Ub2tlbkNvdW50GAkgASgFEhUK",
            "DUNvbXB1dGVUaW1lTXMYCiABKAUSGgoNQmluYXJ5Q29udGVudBgLIAEoDEgA",
            "iAEBEhUKCE1pbWVUeXBlGAwgASgJSAGIAQFCEAoOX0JpbmFyeUNvbnRlbnRC",
            "CwoJX01pbWVUeXBlIj8KFUluZmVyZW5jZVN0YXRzUmVxdWVzdBIRCglTZXNz",
            "aW9uSWQYASABKAkSEwoLSW5mZXJlbmNlSWQYAiABKAkigwIKFkluZmVyZW5j",
            "ZVN0YXRzUmVzcG9uc2USEQoJU2Vzc2lvbklkGAEgASgJEhMKC0luZmVyZW5j",
            "ZUlkGAIgASgJEg8KB1N1Y2Nlc3MYAyABKAgSHQoVTGFzdE1lc3NhZ2VUb2tl",
            "bkNvdW50GAQgASgFEhkKEVNlc3Npb25Ub2tlbkNvdW50GAUgASgFEhwKFExh",
            "c3RNZXNzYWdlVG9vbENvdW50GAYgASgFEhgKEFNlc3Npb25Ub29sQ291bnQY",
            "ByABKAUSIAoYTGFzdE1lc3NhZ2VDb21wdXRlVGltZU1zGAggASgFEhwKFFNl",
            "c3Npb25Db21wdXRlVGltZU1zGAkgASgFIsQCChZDcmVhdGVJbmZlcmVuY2VS",
            "ZXF1ZXN0EhEKCVNlc3Npb25JZBgBIAEoCRIRCglNb2RlbE5hbWUYAiABKAkS",
            "HAoUSW5pdGlhbGl6YXRpb25Qcm9tcHQYAyABKAkSMAoKVGhpbmtMZXZlbBgE",
            "IAEoDjIcLmRhaXNpLnByb3Rvcy52MS5UaGlua0xldmVscxI4CgpUb29sR3Jv",
            "dXBzGAUgAygOMiQuZGFpc2kucHJvdG9zLnYxLkluZmVyZW5jZVRvb2xHcm91",
            "cHMSPgoLU2VjdXJlVG9vbHMYBiADKAsyKS5kYWlzaS5wcm90b3MudjEuU2Vj",
            "dXJlVG9vbERlZmluaXRpb25JbmZvEiEKFFNraXBJZGVudGl0eVByZWFtYmxl",
            "GAcgASgISACIAQFCFwoVX1NraXBJZGVudGl0eVByZWFtYmxlIkEKF0NyZWF0",
            "ZUluZmVyZW5jZVJlc3BvbnNlEhEKCVNlc3Npb25JZBgBIAEoCRITCgtJbmZl",
            "cmVuY2VJZBgCIAEoCSJ3ChVDbG9zZUluZmVyZW5jZVJlcXVlc3QSEQoJU2Vz",
            "c2lvbklkGAEgASgJEhMKC0luZmVyZW5jZUlkGAIgASgJEjYKBlJlYXNvbhgD",
            "IAEoDjImLmRhaXNpLnByb3Rvcy52MS5JbmZlcmVuY2VDbG9zZVJlYXNvbnMi",
            "UQoWQ2xvc2VJbmZlcmVuY2VSZXNwb25zZRIRCglTZXNzaW9uSWQYASABKAkS",
            "EwoLSW5mZXJlbmNlSWQYAiABKAkSDwoHU3VjY2VzcxgDIAEoCCLtAQoQSW5m",
            "ZXJlbmNlUmVjZWlwdBITCgtJbmZlcmVuY2VJZBgBIAEoCRIRCglTZXNzaW9u",
            "SWQYAiABKAkSDgoGSG9zdElkGAMgASgJEhkKEUNvbnN1bWVyQWNjb3VudElk",
            "GAQgASgJEhIKClRva2VuQ291bnQYBSABKAUSFQoNQ29tcHV0ZVRpbWVNcxgG",
            "IAEoBRIRCglNb2RlbE5hbWUYByABKAkSLQoJVGltZXN0YW1wGAggASgLMhou",
            "Z29vZ2xlLnByb3RvYnVmLlRpbWVzdGFtcBIZChFDb25zdW1lckNsaWVudEtl",
            "eRgJIAEoCSprChVJbmZlcmVuY2VDbG9zZVJlYXNvbnMSEAoMQ2xvc2VUaW1l",
            "b3V0EAASFAoQQ2xvc2VIb3N0Q2xvc2luZxABEg4KCkNsb3NlRXJyb3IQAhIa",
            "ChZDbG9zZVJlcXVlc3RlZEJ5Q2xpZW50EAMqWgoLVGhpbmtMZXZlbHMSFAoQ",
            "VGhpbmtMZXZlbHNCYXNpYxAAEh0KGVRoaW5rTGV2ZWxzQmFzaWNXaXRoVG9v",
            "bHMQARIWChJUaGlua0xldmVsc1NraWxsZWQQAiqqAgoWSW5mZXJlbmNlUmVz",
            "cG9uc2VUeXBlcxIfChtJbmZlcmVuY2VSZXNwb25zZVR5cGVzRXJyb3IQABIi",
            "Ch5JbmZlcmVuY2VSZXNwb25zZVR5cGVzVGhpbmtpbmcQARIhCh1JbmZlcmVu",
            "Y2VSZXNwb25zZVR5cGVzVG9vbGluZxACEiUKIUluZmVyZW5jZVJlc3BvbnNl",
            "VHlwZXNUb29sQ29udGVudBADEh4KGkluZmVyZW5jZVJlc3BvbnNlVHlwZXNU",
            "ZXh0EAQSHwobSW5mZXJlbmNlUmVzcG9uc2VUeXBlc0ltYWdlEAUSHwobSW5m",
            "ZXJlbmNlUmVzcG9uc2VUeXBlc0F1ZGlvEAYSHwobSW5mZXJlbmNlUmVzcG9u",
            "c2VUeXBlc1ZpZGVvEAcq4gEKFkluZmVyZW5jZU91dHB1dEZvcm1hdHMSIwof",
            "SW5mZXJlbmNlT3V0cHV0Rm9ybWF0c1BsYWluVGV4dBAAEh4KGkluZmVyZW5j",
            "ZU91dHB1dEZvcm1hdHNKc29uEAESIgoeSW5mZXJlbmNlT3V0cHV0Rm9ybWF0",
            "c01hcmtkb3duEAISIAocSW5mZXJlbmNlT3V0cHV0Rm9ybWF0c0Jhc2U2NBAD",
            "Eh4KGkluZmVyZW5jZU91dHB1dEZvcm1hdHNIdG1sEAQSHQoZSW5mZXJlbmNl",
            "T3V0cHV0Rm9ybWF0c1htbBAFKuAEChNJbmZlcmVuY2VUb29sR3JvdXBzEicK",
            "I0luZmVyZW5jZVRvb2xHcm91cHNJbmZvcm1hdGlvblRvb2xzEAASIAocSW5m",
            "ZXJlbmNlVG9vbEdyb3Vwc0ZpbGVUb29scxABEiAKHEluZmVyZW5jZVRvb2xH",
            "cm91cHNNYXRoVG9vbHMQAhIpCiVJbmZlcmVuY2VUb29sR3JvdXBzQ29tbXVu",
            "aWNhdGlvblRvb2xzEAMSIgoeSW5mZXJlbmNlVG9vbEdyb3Vwc0NvZGluZ1Rv",
            "b2xzEAQSIQodSW5mZXJlbmNlVG9vbEdyb3Vwc01lZGlhVG9vbHMQBRInCiNJ",
            "bmZlcmVuY2VUb29sR3JvdXBzSW50ZWdyYXRpb25Ub29scxAGEiIKHkluZmVy",
            "ZW5jZVRvb2xHcm91cHNTb2NpYWxUb29scxAHEiEKHUluZmVyZW5jZVRvb2xH",
            "cm91cHNTaGVsbFRvb2xzEAgSIgoeSW5mZXJlbmNlVG9vbEdyb3Vwc1NjcmVl",
            "blRvb2xzEAkSIQodSW5mZXJlbmNlVG9vbEdyb3Vwc0lucHV0VG9vbHMQChIl",
            "CiFJbmZlcmVuY2VUb29sR3JvdXBzQ2xpcGJvYXJkVG9vbHMQCxIjCh9JbmZl",
            "cmVuY2VUb29sR3JvdXBzQnJvd3NlclRvb2xzEAwSIgoeSW5mZXJlbmNlVG9v",
            "bEdyb3Vwc1dpbmRvd1Rvb2xzEA0SIgoeSW5mZXJlbmNlVG9vbEdyb3Vwc1N5",
            "c3RlbVRvb2xzEA4SHwobSW5mZXJlbmNlVG9vbEdyb3Vwc0dpdFRvb2xzEA9i",
            "BnByb3RvMw=="));
      // FromGeneratedCode matches the GeneratedClrTypeInfo entries to the descriptor's enums and
      // messages by position, so the five enum types and nine message entries must stay in schema
      // declaration order. The dependency array is evaluated before the call, so the Timestamp and
      // SecureTools descriptors exist before this file is cross-linked against them. In each
      // message entry, the first name list gives property names in field order. The second list
      // names oneofs, here one per field with explicit presence. For example, SendInferenceRequest
      // lists 31 properties and 27 presence entries, which leaves SessionId, InferenceId, Text and
      // AntiPrompts without presence tracking.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, global::Elvitia.Protos.V1.SecureToolsReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Elvitia.Protos.V1.InferenceCloseReasons), typeof(global::Elvitia.Protos.V1.ThinkLevels), typeof(global::Elvitia.Protos.V1.InferenceResponseTypes), typeof(global::Elvitia.Protos.V1.InferenceOutputFormats), typeof(global::Elvitia.Protos.V1.InferenceToolGroups), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.SendInferenceRequest), global::Elvitia.Protos.V1.SendInferenceRequest.Parser, new[]{ "SessionId", "InferenceId", "Text", "ToolGroup", "ToolName", "AntiPrompts", "TokensKeep", "MaxTokens", "DecodeSpecialTokens", "Temperature", "TopP", "TopK", "RepeatPenalty", "Seed", "FrequencyPenalty", "PresencePenalty", "MinKeep", "MinP", "PenalizeNewline", "PenaltyCount", "PreventEOS", "TypicalP", "ThinkLevel", "OutputFormat", "ExampleOutput", "AudioInput", "AudioInputMimeType", "EnableTTS", "VoiceId", "ImagePrompt", "VideoPrompt" }, new[]{ "ToolGroup", "ToolName", "TokensKeep", "MaxTokens", "DecodeSpecialTokens", "Temperature", "TopP", "TopK", "RepeatPenalty", "Seed", "FrequencyPenalty", "PresencePenalty", "MinKeep", "MinP", "PenalizeNewline", "PenaltyCount", "PreventEOS", "TypicalP", "ThinkLevel", "OutputFormat", "ExampleOutput", "AudioInput", "AudioInputMimeType", "EnableTTS", "VoiceId", "ImagePrompt", "VideoPrompt" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.SendInferenceResponse), global::Elvitia.Protos.V1.SendInferenceResponse.Parser, new[]{ "SessionId", "InferenceId", "Id", "Type", "Content", "AuthorRole", "Format", "MessageTokenCount", "SessionTokenCount", "ComputeTimeMs", "BinaryContent", "MimeType" }, new[]{ "BinaryContent", "MimeType" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.InferenceStatsRequest), global::Elvitia.Protos.V1.InferenceStatsRequest.Parser, new[]{ "SessionId", "InferenceId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.InferenceStatsResponse), global::Elvitia.Protos.V1.InferenceStatsResponse.Parser, new[]{ "SessionId", "InferenceId", "Success", "LastMessageTokenCount", "SessionTokenCount", "LastMessageToolCount", "SessionToolCount", "LastMessageComputeTimeMs", "SessionComputeTimeMs" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.CreateInferenceRequest), global::Elvitia.Protos.V1.CreateInferenceRequest.Parser, new[]{ "SessionId", "ModelName", "InitializationPrompt", "ThinkLevel", "ToolGroups", "SecureTools", "SkipIdentityPreamble" }, new[]{ "SkipIdentityPreamble" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.CreateInferenceResponse), global::Elvitia.Protos.V1.CreateInferenceResponse.Parser, new[]{ "SessionId", "InferenceId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.CloseInferenceRequest), global::Elvitia.Protos.V1.CloseInferenceRequest.Parser, new[]{ "SessionId", "InferenceId", "Reason" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.CloseInferenceResponse), global::Elvitia.Protos.V1.CloseInferenceResponse.Parser, new[]{ "SessionId", "InferenceId", "Success" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.InferenceReceipt), global::Elvitia.Protos.V1.InferenceReceipt.Parser, new[]{ "InferenceId", "SessionId", "HostId", "ConsumerAccountId", "TokenCount", "ComputeTimeMs", "ModelName", "Timestamp", "ConsumerClientKey" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
