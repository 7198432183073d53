#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Elvitia.Zaltaria.V1 {
  #region Static variables
  /// <summary>
  /// This class holds the reflection metadata for the desktop control protocol. That covers the
  /// request and response messages for listing machines and windows, opening and closing sessions
  /// and fetching stills, plus the streaming media, NACK and input messages and the two services.
  /// The ZaltariaDesktop service carries the client side and ZaltariaNode carries the machine side.
  /// </summary>
  public static class ZaltariaDesktopReflection {

    #region Descriptor
    /// <summary>File descriptor for Protos/V1/ZaltariaDesktop.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the cached field. Touching any static member of this class makes the runtime run
      // the static constructor first, so a read through this getter sees the value built there. If
      // that constructor throws, for example on bad Base64, this access and every later one fail
      // with TypeInitializationException instead of returning null.
      get { return descriptor; }
    }
    /// <summary>
    /// Written only by the static constructor in the code shown. It holds the single descriptor
    /// shared by every caller for the life of the process. The protobuf runtime keeps further
    /// lookups, such as message and enum descriptors, inside this object.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs this exactly once and with thread safety, before the first access to
    /// Descriptor. Callers therefore need no locking and no explicit initialisation call. All the
    /// decoding and descriptor building below happens here, so its cost is paid on first use and
    /// not at program start.
    /// </summary>
    static ZaltariaDesktopReflection() {
      // The chunks must be joined in their listed order into one Base64 string before decoding.
      // Dropping, reordering or editing a chunk either makes Convert.FromBase64String throw
      // FormatException or yields bytes that FromGeneratedCode later fails to parse or matches
      // against the wrong classes. The decoded bytes are the serialized schema, and the type table
      // below relies on their layout.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChtQcm90b3MvVjEvQ3RybERlc2t0b3AucHJvdG8SDWRhaXNpLmN0cmwudjEi",
            "NQoPR2V0U3RpbGxSZXF1ZXN0Eg8KB25vZGVfaWQYASABKAkSEQoJc2NyZWVu",
            "X2lkGAIgASgJIiAKEEdldFN0aWxsUmVzcG9uc2USDAoEanBlZxgBIAEoDCIS",
            "ChBMaXN0Tm9kZXNSZXF1ZXN0IjsKEUxpc3ROb2Rlc1Jlc3BvbnNlEiYKBW5v",
            "ZGVzGAEgAygLMhcuZGFpc2kuY3RybC52MS5Ob2RlSW5mbyKjAQoITm9kZUlu",
            "Zm8SDwoHbm9kZV9pZBgBIAEoCRIUCgxkaXNwbGF5X25hbWUYAiABKAkSFQoN",
            "ZGVza3RvcF9yZWFkeRgDIAEoCBIrCgdzY3JlZW5zGAQgAygLMhouZGFpc2ku",
            "Y3RybC52MS5EaXNwbGF5SW5mbxIsCgd3aW5kb3dzGAUgAygLMhsuZGFpc2ku",
            "Y3RybC52MS5SZW1vdGVXaW5kb3ci2AIKEk9wZW5TZXNzaW9uUmVxdWVzdBIP",
            "Cgdub2RlX2lkGAEgASgJEjQKBG1vZGUYAiABKA4yJi5kYWlzaS5jdHJsLnYx",
            "Lk9wZW5TZXNzaW9uUmVxdWVzdC5Nb2RlEjQKBHZpZXcYAyABKA4yJi5kYWlz",
            "aS5jdHJsLnYxLk9wZW5TZXNzaW9uUmVxdWVzdC5WaWV3EhEKCXNjcmVlbl9p",
            "ZBgEIAEoCRIQCghtYXhfZWRnZRgFIAEoBRI2CgVjb2RlYxgGIAEoDjInLmRh",
            "aXNpLmN0cmwudjEuT3BlblNlc3Npb25SZXF1ZXN0LkNvZGVjEg8KB21heF9m",
            "cHMYByABKAUiIAoETW9kZRILCgdPQlNFUlZFEAASCwoHQ09OVFJPTBABIhgK",
            "BFZpZXcSBwoDT05FEAASBwoDQUxMEAEiGwoFQ29kZWMSCAoESlBFRxAAEggK",
            "BFdFQlAQASJmChNPcGVuU2Vzc2lvblJlc3BvbnNlEhIKCnNlc3Npb25faWQY",
            "ASABKAkSLAoGbGF5b3V0GAIgASgLMhwuZGFpc2kuY3RybC52MS5EaXNwbGF5",
            "TGF5b3V0Eg0KBWVycm9yGAMgASgJIikKE0Nsb3NlU2Vzc2lvblJlcXVlc3QS",
            "EgoKc2Vzc2lvbl9pZBgBIAEoCSIiChRDbG9zZVNlc3Npb25SZXNwb25zZRIK",
            "CgJvaxgBIAEoCCJuCghOb2RlQ2FwcxIXCg9kZXNrdG9wX29ic2VydmUYASAB",
            "KAgSFwoPZGVza3RvcF9jb250cm9sGAIgASgIEhUKDWRlc2t0b3BfcmVhZHkY",
            "AyABKAgSGQoRaW5mZXJlbmNlX29mZmVyZWQYBCABKAgiIAoDQWNrEgoKAm9r",
            "GAEgASgIEg0KBWVycm9yGAIgASgJIrkBCg9DdHJsQ2xpZW50TWVkaWESEgoK",
            "c2Vzc2lvbl9pZBgBIAEoCRIZChFsYXlvdXRfZ2VuZXJhdGlvbhgCIAEoBBIR",
            "CglzY3JlZW5faWQYAyABKAkSMQoEa2luZBgEIAEoDjIjLmRhaXNpLmN0cmwu",
            "djEuQ3RybENsaWVudE1lZGlhLktpbmQSEAoIbGFzdF9zZXEYBSABKAQiHwoE",
            "S2luZBINCglIRUFSVEJFQVQQABIICgROQUNLEAEiYwoNQ3RybE1lZGlhTmFj",
            "axISCgpzZXNzaW9uX2lkGAEgASgJEhEKCXNjcmVlbl9pZBgCIAEoCRIZChFs",
            "YXlvdXRfZ2VuZXJhdGlvbhgDIAEoBBIQCghsYXN0X3NlcRgEIAEoBCKcBAoQ",
            "Q3RybE1lZGlhTWVzc2FnZRISCgpzZXNzaW9uX2lkGAEgASgJEhEKCXNjcmVl",
            "bl9pZBgCIAEoCRIZChFsYXlvdXRfZ2VuZXJhdGlvbhgDIAEoBBILCgNzZXEY",
            "BCABKAQSMgoEa2luZBgFIAEoDjIkLmRhaXNpLmN0cmwudjEuQ3RybE1lZGlh",
            "TWVzc2FnZS5LaW5kEiwKBmxheW91dBgGIAEoCzIcLmRhaXNpLmN0cmwudjEu",
            "RGlzcGxheUxheW91dBInCgVyZWN0cxgHIAMoCzIYLmRhaXNpLmN0cmwudjEu",
            "TWVkaWFSZWN0EisKCm1vdmVfcmVjdHMYCCADKAsyFy5kYWlzaS5jdHJsLnYx",
            "Lk1vdmVSZWN0EioKBmN1cnNvchgJIAEoCzIaLmRhaXNpLmN0cmwudjEuQ3Vy",
            "c29yU3RhdGUSFAoMaXNfcHJvdGVjdGVkGAogASgIEjQKBWNvZGVjGAsgASgO",
            "MiUuZGFpc2kuY3RybC52MS5DdHJsTWVkaWFNZXNzYWdlLkNvZGVjImwKBEtp",
            "bmQSCgoGTEFZT1VUEAASDAoIS0VZRlJBTUUQARIJCgVESVJUWRACEgoKBkNV",
            "UlNPUhADEg0KCUhFQVJUQkVBVBAEEggKBE5BQ0sQBRIPCgtESVJUWV9DSFVO",
            "SxAGEgkKBUFVRElPEAciGwoFQ29kZWMSCAoESlBFRxAAEggKBFdFQlAQASLV",
            "AQoJTWVkaWFSZWN0Eg8KB3JlY3RfaWQYASABKA0SCQoBeBgCIAEoBRIJCgF5",
            "GAMgASgFEgkKAXcYBCABKAUSCQoBaBgFIAEoBRIMCgRtaW1lGAYgASgJEg8K",
            "B3NjYWxlX3gYByABKAESDwoHc2NhbGVfeRgIIAEoARIQCghzb3VyY2VfdxgJ",
            "IAEoBRIQCghzb3VyY2VfaBgKIAEoBRINCgVieXRlcxgLIAEoDBITCgtjaHVu",
            "a19pbmRleBgMIAEoBRITCgtjaHVua19jb3VudBgNIAEoBSJUCghNb3ZlUmVj",
            "dBIjCgNzcmMYASABKAsyFi5kYWlzaS5jdHJsLnYxLlJlY3RJbnQSIwoDZHN0",
            "GAIgASgLMhYuZGFpc2kuY3RybC52MS5SZWN0SW50ImwKC0N1cnNvclN0YXRl",
            "EgkKAXgYASABKAUSCQoBeRgCIAEoBRIRCglob3RzcG90X3gYAyABKAUSEQoJ",
            "aG90c3BvdF95GAQgASgFEhAKCHNoYXBlX2lkGAUgASgJEg8KB3Zpc2libGUY",
            "BiABKAgitQEKDURpc3BsYXlMYXlvdXQSGQoRbGF5b3V0X2dlbmVyYXRpb24Y",
            "ASABKAQSLgoOdmlydHVhbF9ib3VuZHMYAiABKAsyFi5kYWlzaS5jdHJsLnYx",
            "LlJlY3RJbnQSKwoHc2NyZWVucxgDIAMoCzIaLmRhaXNpLmN0cmwudjEuRGlz",
            "cGxheUluZm8SLAoHd2luZG93cxgEIAMoCzIbLmRhaXNpLmN0cmwudjEuUmVt",
            "b3RlV2luZG93IiUKEkxpc3RXaW5kb3dzUmVxdWVzdBIPCgdub2RlX2lkGAEg",
            "ASgJIkMKE0xpc3RXaW5kb3dzUmVzcG9uc2USLAoHd2luZG93cxgBIAMoCzIb",
            "LmRhaXNpLmN0cmwudjEuUmVtb3RlV2luZG93IosBCgxSZW1vdGVXaW5kb3cS",
            "EQoJd2luZG93X2lkGAEgASgJEg0KBXRpdGxlGAIgASgJEhAKCGFwcF9uYW1l",
            "GAMgASgJEgsKA2V4ZRgEIAEoCRImCgZib3VuZHMYBSABKAsyFi5kYWlzaS5j",
            "dHJsLnYxLlJlY3RJbnQSEgoKaXNfZm9jdXNlZBgGIAEoCCKAAgoLRGlzcGxh",
            "eUluZm8SEQoJc2NyZWVuX2lkGAEgASgJEiYKBmJvdW5kcxgCIAEoCzIWLmRh",
            "aXNpLmN0cmwudjEuUmVjdEludBIpCgl3b3JrX2FyZWEYAyABKAsyFi5kYWlz",
            "aS5jdHJsLnYxLlJlY3RJbnQSDQoFZHBpX3gYBCABKAESDQoFZHBpX3kYBSAB",
            "KAESFAoMc2NhbGVfZmFjdG9yGAYgASgBEhcKD2dkaV9kZXZpY2VfbmFtZRgH",
            "IAEoCRISCgppc19wcmltYXJ5GAggASgIEhQKDGFkYXB0ZXJfbHVpZBgJIAEo",
            "CRIUCgxvdXRwdXRfaW5kZXgYCiABKAUiPgoHUmVjdEludBIJCgF4GAEgASgF",
            "EgkKAXkYAiABKAUSDQoFd2lkdGgYAyABKAUSDgoGaGVpZ2h0GAQgASgFIvAD",
            "CglDdHJsSW5wdXQSEgoKc2Vzc2lvbl9pZBgBIAEoCRILCgNzZXEYAiABKAQS",
            "GQoRbGF5b3V0X2dlbmVyYXRpb24YAyABKAQSEQoJc2NyZWVuX2lkGAQgASgJ",
            "EisKBHR5cGUYBSABKA4yHS5kYWlzaS5jdHJsLnYxLkN0cmxJbnB1dC5UeXBl",
            "Eg8KB2ltYWdlX3gYBiABKAESDwoHaW1hZ2VfeRgHIAEoARITCgZwaHlzX3gY",
            "CCABKAVIAIgBARITCgZwaHlzX3kYCSABKAVIAYgBARIWCg5jYW52YXNfc2Nh",
            "bGVfeBgKIAEoARIWCg5jYW52YXNfc2NhbGVfeRgLIAEoARIOCgZidXR0b24Y",
            "DCABKAkSEQoJbW9kaWZpZXJzGA0gAygJEgsKA2tleRgOIAEoCRIMCgR0ZXh0",
            "GA8gASgJEhAKCHdoZWVsX2R4GBAgASgFEhAKCHdoZWVsX2R5GBEgASgFInMK",
            "BFR5cGUSCAoETU9WRRAAEggKBERPV04QARIGCgJVUBACEgkKBVdIRUVMEAMS",
            "BwoDS0VZEAQSCAoEVEVYVBAFEg8KC1NFVF9ESVNQTEFZEAYSEAoMRk9DVVNf",
            "V0lORE9XEAcSDgoKU0VUX0JPVU5EUxAIQgkKB19waHlzX3hCCQoHX3BoeXNf",
            "eSJUCgxDdHJsSW5wdXRBY2sSCgoCb2sYASABKAgSHAoUZHJvcHBlZF9zdGFs",
            "ZV9sYXlvdXQYAiABKAgSCwoDc2VxGAMgASgEEg0KBWVycm9yGAQgASgJMsEE",
            "CgtDdHJsRGVza3RvcBJOCglMaXN0Tm9kZXMSHy5kYWlzaS5jdHJsLnYxLkxp",
            "c3ROb2Rlc1JlcXVlc3QaIC5kYWlzaS5jdHJsLnYxLkxpc3ROb2Rlc1Jlc3Bv",
            "bnNlElQKC09wZW5TZXNzaW9uEiEuZGFpc2kuY3RybC52MS5PcGVuU2Vzc2lv",
            "blJlcXVlc3QaIi5kYWlzaS5jdHJsLnYxLk9wZW5TZXNzaW9uUmVzcG9uc2US",
            "VwoMQ2xvc2VTZXNzaW9uEiIuZGFpc2kuY3RybC52MS5DbG9zZVNlc3Npb25S",
            "ZXF1ZXN0GiMuZGFpc2kuY3RybC52MS5DbG9zZVNlc3Npb25SZXNwb25zZRJM",
            "CgVNZWRpYRIeLmRhaXNpLmN0cmwudjEuQ3RybENsaWVudE1lZGlhGh8uZGFp",
            "c2kuY3RybC52MS5DdHJsTWVkaWFNZXNzYWdlKAEwARJCCgVJbnB1dBIYLmRh",
            "aXNpLmN0cmwudjEuQ3RybElucHV0GhsuZGFpc2kuY3RybC52MS5DdHJsSW5w",
            "dXRBY2soATABEksKCEdldFN0aWxsEh4uZGFpc2kuY3RybC52MS5HZXRTdGls",
            "bFJlcXVlc3QaHy5kYWlzaS5jdHJsLnYxLkdldFN0aWxsUmVzcG9uc2USVAoL",
            "TGlzdFdpbmRvd3MSIS5kYWlzaS5jdHJsLnYxLkxpc3RXaW5kb3dzUmVxdWVz",
            "dBoiLmRhaXNpLmN0cmwudjEuTGlzdFdpbmRvd3NSZXNwb25zZTLkAQoIQ3Ry",
            "bE5vZGUSQwoUUmVnaXN0ZXJDYXBhYmlsaXRpZXMSFy5kYWlzaS5jdHJsLnYx",
            "Lk5vZGVDYXBzGhIuZGFpc2kuY3RybC52MS5BY2sSTgoJTm9kZU1lZGlhEh8u",
            "ZGFpc2kuY3RybC52MS5DdHJsTWVkaWFNZXNzYWdlGhwuZGFpc2kuY3RybC52",
            "MS5DdHJsTWVkaWFOYWNrKAEwARJDCglOb2RlSW5wdXQSGC5kYWlzaS5jdHJs",
            "LnYxLkN0cmxJbnB1dBoYLmRhaXNpLmN0cmwudjEuQ3RybElucHV0KAEwAUIQ",
            "qgINRGFpc2kuQ3RybC5WMWIGcHJvdG8z"));
      // The empty FileDescriptor array states that the schema imports no other proto files. The
      // outer GeneratedClrTypeInfo takes null for file-level enums and extensions and lists one
      // entry per top-level message, in the order the messages appear in the bytes. Entries are
      // matched by position, so inserting or moving a line misbinds types. In each entry the third
      // argument gives property names in field order, so the first field of GetStillRequest binds
      // to NodeId. ListNodesRequest passes null because it has no fields. ZaltariaInput is the
      // only entry with oneof names, PhysX and PhysY. Four entries list nested enums,
      // OpenSessionRequest three of them.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Zaltaria.V1.GetStillRequest), global::Elvitia.Zaltaria.V1.GetStillRequest.Parser, new[]{ "NodeId", "ScreenId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Zaltaria.V1.GetStillResponse), global::Elvitia.Zaltaria.V1.GetStillResponse.Parser, new[]{ "Jpeg" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Zaltaria.V1.ListNodesRequest), global::Elvitia.Zaltaria.V1.ListNodesRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Zaltaria.V1.ListNodesResponse), global::Elvitia.Zaltaria.V1.ListNodesResponse.Parser, new[]{ "Nodes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Zaltaria.V1.NodeInfo), global::Elvitia.Zaltaria.V1.NodeInfo.Parser, new[]{ "NodeId", "DisplayName", "DesktopReady", "Screens", "Windows" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Zaltaria.V1.OpenSessionRequest), global::Elvitia.Zaltaria.V1.OpenSessionRequest.Parser, new[]{ "NodeId", "Mode", "View", "ScreenId", "MaxEdge", "Codec", "MaxFps" }, null, new[]{ typeof(global::Elvitia.Zaltaria.V1.OpenSessionRequest.Types.Mode), typeof(global::Elvitia.Zaltaria.V1.OpenSessionRequest.Types.View), typeof(global::Elvitia.Zaltaria.V1.OpenSessionRequest.Types.Codec) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Zaltaria.V1.OpenSessionResponse), global::Elvitia.Zaltaria.V1.OpenSessionResponse.Parser, new[]{ "SessionId", "Layout", "Error" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Zaltaria.V1.CloseSessionRequest), global::Elvitia.Zaltaria.V1.CloseSessionRequest.Parser, new[]{ "SessionId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Zaltaria.V1.CloseSessionResponse), global::Elvitia.Zaltaria.V1.CloseSessionResponse.Parser, new[]{ "Ok" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Zaltaria.V1.NodeCaps), global::Elvitia.Zaltaria.V1.NodeCaps.Parser, new[]{ "DesktopObserve", "DesktopControl", "DesktopReady", "InferenceOffered" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Zaltaria.V1.Ack), global::Elvitia.Zaltaria.V1.Ack.Parser, new[]{ "Ok", "Error" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Zaltaria.V1.ZaltariaClientMedia), global::Elvitia.Zaltaria.V1.ZaltariaClientMedia.Parser, new[]{ "SessionId", "LayoutGeneration", "ScreenId", "Kind", "LastSeq" }, null, new[]{ typeof(global::Elvitia.Zaltaria.V1.ZaltariaClientMedia.Types.Kind) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Zaltaria.V1.ZaltariaMediaNack), global::Elvitia.Zaltaria.V1.ZaltariaMediaNack.Parser, new[]{ "SessionId", "ScreenId", "LayoutGeneration", "LastSeq" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Zaltaria.V1.ZaltariaMediaMessage), global::Elvitia.Zaltaria.V1.ZaltariaMediaMessage.Parser, new[]{ "SessionId", "ScreenId", "LayoutGeneration", "Seq", "Kind", "Layout", "Rects", "MoveRects", "Cursor", "IsProtected", "Codec" }, null, new[]{ typeof(global::Elvitia.Zaltaria.V1.ZaltariaMediaMessage.Types.Kind), typeof(global::Elvitia.Zaltaria.V1.ZaltariaMediaMessage.Types.Codec) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Zaltaria.V1.MediaRect), global::Elvitia.Zaltaria.V1.MediaRect.Parser, new[]{ "RectId", "X", "Y", "W", "H", "Mime", "ScaleX", "ScaleY", "SourceW", "SourceH", "Bytes", "ChunkIndex", "ChunkCount" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Zaltaria.V1.MoveRect), global::Elvitia.Zaltaria.V1.MoveRect.Parser, new[]{ "Src", "Dst" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Zaltaria.V1.CursorState), global::Elvitia.Zaltaria.V1.CursorState.Parser, new[]{ "X", "Y", "HotspotX", "HotspotY", "ShapeId", "Visible" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Zaltaria.V1.DisplayLayout), global::Elvitia.Zaltaria.V1.DisplayLayout.Parser, new[]{ "LayoutGeneration", "VirtualBounds", "Screens", "Windows" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Zaltaria.V1.ListWindowsRequest), global::Elvitia.Zaltaria.V1.ListWindowsRequest.Parser, new[]{ "NodeId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Zaltaria.V1.ListWindowsResponse), global::Elvitia.Zaltaria.V1.ListWindowsResponse.Parser, new[]{ "Windows" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Zaltaria.V1.RemoteWindow), global::Elvitia.Zaltaria.V1.RemoteWindow.Parser, new[]{ "WindowId", "Title", "AppName", "Exe", "Bounds", "IsFocused" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Zaltaria.V1.DisplayInfo), global::Elvitia.Zaltaria.V1.DisplayInfo.Parser, new[]{ "ScreenId", "Bounds", "WorkArea", "DpiX", "DpiY", "ScaleFactor", "GdiDeviceName", "IsPrimary", "AdapterLuid", "OutputIndex" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Zaltaria.V1.RectInt), global::Elvitia.Zaltaria.V1.RectInt.Parser, new[]{ "X", "Y", "Width", "Height" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Zaltaria.V1.ZaltariaInput), global::Elvitia.Zaltaria.V1.ZaltariaInput.Parser, new[]{ "SessionId", "Seq", "LayoutGeneration", "ScreenId", "Type", "ImageX", "ImageY", "PhysX", "PhysY", "CanvasScaleX", "CanvasScaleY", "Button", "Modifiers", "Key", "Text", "WheelDx", "WheelDy" }, new[]{ "PhysX", "PhysY" }, new[]{ typeof(global::Elvitia.Zaltaria.V1.ZaltariaInput.Types.Type) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Zaltaria.V1.ZaltariaInputAck), global::Elvitia.Zaltaria.V1.ZaltariaInputAck.Parser, new[]{ "Ok", "DroppedStaleLayout", "Seq", "Error" }, null, null, null, null)
          }));
    }
    #endregion

  }
  #endregion
}

#endregion Designer generated code
