/*
 * Builds the protobuf reflection descriptor for Protos/V1/Mcp.proto once per process and exposes
 * it through the Descriptor property, so the message and enum types in Elvitia.Protos.V1 can reach
 * their schema metadata. The static constructor joins an embedded Base64 text into bytes, then
 * passes those bytes to FileDescriptor.FromGeneratedCode. Along with the bytes it passes the
 * descriptors of the Timestamp and wrapper well-known types it depends on, and a table linking
 * each schema type to its CLR type, parser and property names. Nothing else writes the shared
 * descriptor field, and reading Descriptor is what triggers the build.
 */
#pragma warning disable 0414, 1591, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Elvitia.Protos.V1 {

  /// <summary>Holder for reflection information generated from Protos/V1/Mcp.proto</summary>
  public static class McpReflection {
    #region Descriptor
    /// <summary>File descriptor for Protos/V1/Mcp.proto</summary>
    public static pbr::FileDescriptor Descriptor { get { return descriptor; } }
    #endregion

    #region Static file info (Mcp.proto)
    /// <summary>
    /// Backing store for Descriptor, written only by the static constructor below. The CLR runs
    /// that constructor before the first read of Descriptor, so callers never see it unset. If the
    /// constructor throws, for example on bad Base64 or a type table that does not match the bytes,
    /// later uses of this class fail with TypeInitializationException for the life of the
    /// application domain, and the descriptor stays unusable.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs once, and the runtime serializes concurrent first access, so no locking is needed here.
    /// Reading TimestampReflection.Descriptor and WrappersReflection.Descriptor inside it first
    /// runs those classes' own static initialization. Their descriptors are therefore built before
    /// this one is linked against them.
    /// </summary>
    static McpReflection() {
      // The string pieces are joined in the order listed before decoding, so reordering, dropping
      // or re-splitting them changes the resulting bytes. The result is a serialized file
      // descriptor that FromGeneratedCode parses. Convert.FromBase64String throws FormatException
      // if the joined text has an invalid character or a bad length, and that surfaces as a type
      // initialization failure.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChNQcm90b3MvVjEvTWNwLnByb3RvEg9kYWlzaS5wcm90b3MudjEaH2dvb2ds",
            "ZS9wcm90b2J1Zi90aW1lc3RhbXAucHJvdG8aHmdvb2dsZS9wcm90b2J1Zi93",
            "cmFwcGVycy5wcm90byKdBAoNTWNwU2VydmVySW5mbxIKCgJJZBgBIAEoCRIR",
            "CglBY2NvdW50SWQYAiABKAkSDAoETmFtZRgDIAEoCRIRCglTZXJ2ZXJVcmwY",
            "BCABKAkSLgoIQXV0aFR5cGUYBSABKA4yHC5kYWlzaS5wcm90b3MudjEuTWNw",
            "QXV0aFR5cGUSMAoGU3RhdHVzGAYgASgOMiAuZGFpc2kucHJvdG9zLnYxLk1j",
            "cFNlcnZlclN0YXR1cxJDChNEaXNjb3ZlcmVkUmVzb3VyY2VzGAcgAygLMiYu",
            "ZGFpc2kucHJvdG9zLnYxLk1jcERpc2NvdmVyZWRSZXNvdXJjZRIbChNTeW5j",
            "SW50ZXJ2YWxNaW51dGVzGAggASgFEhQKDFJlcG9zaXRvcnlJZBgJIAEoCRIX",
            "Cg9DcmVhdGVkQnlVc2VySWQYCiABKAkSGQoRQ3JlYXRlZEJ5VXNlck5hbWUY",
            "CyABKAkSLwoLRGF0ZUNyZWF0ZWQYDCABKAsyGi5nb29nbGUucHJvdG9idWYu",
            "VGltZXN0YW1wEjAKDERhdGVMYXN0U3luYxgNIAEoCzIaLmdvb2dsZS5wcm90",
            "b2J1Zi5UaW1lc3RhbXASNAoJTGFzdEVycm9yGA4gASgLMhwuZ29vZ2xlLnBy",
            "b3RvYnVmLlN0cmluZ1ZhbHVlSACIAQESFwoPUmVzb3VyY2VzU3luY2VkGA8g",
            "ASgFQgwKCl9MYXN0RXJyb3IinAEKFU1jcERpc2NvdmVyZWRSZXNvdXJjZRIL",
            "CgNVcmkYASABKAkSDAoETmFtZRgCIAEoCRIQCghNaW1lVHlwZRgDIAEoCRIT",
            "CgtEZXNjcmlwdGlvbhgEIAEoCRIPCgdFbmFibGVkGAUgASgIEjAKDERhdGVM",
            "YXN0U3luYxgGIAEoCzIaLmdvb2dsZS5wcm90b2J1Zi5UaW1lc3RhbXAiuAEK",
            "GFJlZ2lzdGVyTWNwU2VydmVyUmVxdWVzdBIMCgROYW1lGAEgASgJEhEKCVNl",
            "cnZlclVybBgCIAEoCRIuCghBdXRoVHlwZRgDIAEoDjIcLmRhaXNpLnByb3Rv",
            "cy52MS5NY3BBdXRoVHlwZRISCgpBdXRoU2VjcmV0GAQgASgJEhsKE1N5bmNJ",
            "bnRlcnZhbE1pbnV0ZXMYBSABKAUSGgoSVGFyZ2V0UmVwb3NpdG9yeUlkGAYg",
            "ASgJIpgBChlSZWdpc3Rlck1jcFNlcnZlclJlc3BvbnNlEg8KB1N1Y2Nlc3MY",
            "ASABKAgSMAoFRXJyb3IYAiABKAsyHC5nb29nbGUucHJvdG9idWYuU3RyaW5n",
            "VmFsdWVIAIgBARIuCgZTZXJ2ZXIYAyABKAsyHi5kYWlzaS5wcm90b3MudjEu",
            "TWNwU2VydmVySW5mb0IICgZfRXJyb3IiFwoVTGlzdE1jcFNlcnZlcnNSZXF1",
            "ZXN0IkkKFkxpc3RNY3BTZXJ2ZXJzUmVzcG9uc2USLwoHU2VydmVycxgBIAMo",
            "CzIeLmRhaXNpLnByb3Rvcy52MS5NY3BTZXJ2ZXJJbmZvIicKE0dldE1jcFNl",
            "cnZlclJlcXVlc3QSEAoIU2VydmVySWQYASABKAkiRgoUR2V0TWNwU2VydmVy",
            "UmVzcG9uc2USLgoGU2VydmVyGAEgASgLMh4uZGFpc2kucHJvdG9zLnYxLk1j",
            "cFNlcnZlckluZm8igAMKFlVwZGF0ZU1jcFNlcnZlclJlcXVlc3QSEAoIU2Vy",
            "dmVySWQYASABKAkSLwoETmFtZRgCIAEoCzIcLmdvb2dsZS5wcm90b2J1Zi5T",
            "dHJpbmdWYWx1ZUgAiAEBEjQKCVNlcnZlclVybBgDIAEoCzIcLmdvb2dsZS5w",
            "cm90b2J1Zi5TdHJpbmdWYWx1ZUgBiAEBEi4KCEF1dGhUeXBlGAQgASgOMhwu",
            "ZGFpc2kucHJvdG9zLnYxLk1jcEF1dGhUeXBlEjUKCkF1dGhTZWNyZXQYBSAB",
            "KAsyHC5nb29nbGUucHJvdG9idWYuU3RyaW5nVmFsdWVIAogBARIbChNTeW5j",
            "SW50ZXJ2YWxNaW51dGVzGAYgASgFEkMKE0Rpc2NvdmVyZWRSZXNvdXJjZXMY",
            "ByADKAsyJi5kYWlzaS5wcm90b3MudjEuTWNwRGlzY292ZXJlZFJlc291cmNl",
            "QgcKBV9OYW1lQgwKCl9TZXJ2ZXJVcmxCDQoLX0F1dGhTZWNyZXQilgEKF1Vw",
            "ZGF0ZU1jcFNlcnZlclJlc3BvbnNlEg8KB1N1Y2Nlc3MYASABKAgSMAoFRXJy",
            "b3IYAiABKAsyHC5nb29nbGUucHJvdG9idWYuU3RyaW5nVmFsdWVIAIgBARIu",
            "CgZTZXJ2ZXIYAyABKAsyHi5kYWlzaS5wcm90b3MudjEuTWNwU2VydmVySW5m",
            "b0IICgZfRXJyb3IiKgoWUmVtb3ZlTWNwU2VydmVyUmVxdWVzdBIQCghTZXJ2",
            "ZXJJZBgBIAEoCSJmChdSZW1vdmVNY3BTZXJ2ZXJSZXNwb25zZRIPCgdTdWNj",
            "ZXNzGAEgASgIEjAKBUVycm9yGAIgASgLMhwuZ29vZ2xlLnByb3RvYnVmLlN0",
            "cmluZ1ZhbHVlSACIAQFCCAoGX0Vycm9yIikKFVRyaWdnZXJNY3BTeW5jUmVx",
            "dWVzdBIQCghTZXJ2ZXJJZBgBIAEoCSJlChZUcmlnZ2VyTWNwU3luY1Jlc3Bv",
            "bnNlEg8KB1N1Y2Nlc3MYASABKAgSMAoFRXJyb3IYAiABKAsyHC5nb29nbGUu",
            "cHJvdG9idWYuU3RyaW5nVmFsdWVIAIgBAUIICgZfRXJyb3IiLQoZR2V0TWNw",
            "U2VydmVyU3RhdHVzUmVxdWVzdBIQCghTZXJ2ZXJJZBgBIAEoCSLdAQoaR2V0",
            "TWNwU2VydmVyU3RhdHVzUmVzcG9uc2USMAoGU3RhdHVzGAEgASgOMiAuZGFp",
            "c2kucHJvdG9zLnYxLk1jcFNlcnZlclN0YXR1cxI0CglMYXN0RXJyb3IYAiAB",
            "KAsyHC5nb29nbGUucHJvdG9idWYuU3RyaW5nVmFsdWVIAIgBARIwCgxEYXRl",
            "TGFzdFN5bmMYAyABKAsyGi5nb29nbGUucHJvdG9idWYuVGltZXN0YW1wEhcK",
            "D1Jlc291cmNlc1N5bmNlZBgEIAEoBUIMCgpfTGFzdEVycm9yKksKC01jcEF1",
            "dGhUeXBlEhEKDU1DUF9BVVRIX05PTkUQABITCg9NQ1BfQVVUSF9CRUFSRVIQ",
            "ARIUChBNQ1BfQVVUSF9BUElfS0VZEAIqigEKD01jcFNlcnZlclN0YXR1cxIW",
            "ChJNQ1BfU1RBVFVTX1BFTkRJTkcQABIYChRNQ1BfU1RBVFVTX0NPTk5FQ1RF",
            "RBABEhQKEE1DUF9TVEFUVVNfRVJST1IQAhIWChJNQ1BfU1RBVFVTX1NZTkNJ",
            "TkcQAxIXChNNQ1BfU1RBVFVTX0RJU0FCTEVEEAQyvwUKCE1jcFByb3RvEmcK",
            "DlJlZ2lzdGVyU2VydmVyEikuZGFpc2kucHJvdG9zLnYxLlJlZ2lzdGVyTWNw",
            "U2VydmVyUmVxdWVzdBoqLmRhaXNpLnByb3Rvcy52MS5SZWdpc3Rlck1jcFNl",
            "cnZlclJlc3BvbnNlEl4KC0xpc3RTZXJ2ZXJzEiYuZGFpc2kucHJvdG9zLnYx",
            "Lkxpc3RNY3BTZXJ2ZXJzUmVxdWVzdBonLmRhaXNpLnByb3Rvcy52MS5MaXN0",
            "TWNwU2VydmVyc1Jlc3BvbnNlElgKCUdldFNlcnZlchIkLmRhaXNpLnByb3Rv",
            "cy52MS5HZXRNY3BTZXJ2ZXJSZXF1ZXN0GiUuZGFpc2kucHJvdG9zLnYxLkdl",
            "dE1jcFNlcnZlclJlc3BvbnNlEmEKDFVwZGF0ZVNlcnZlchInLmRhaXNpLnBy",
            "b3Rvcy52MS5VcGRhdGVNY3BTZXJ2ZXJSZXF1ZXN0GiguZGFpc2kucHJvdG9z",
            "LnYxLlVwZGF0ZU1jcFNlcnZlclJlc3BvbnNlEmEKDFJlbW92ZVNlcnZlchIn",
            "LmRhaXNpLnByb3Rvcy52MS5SZW1vdmVNY3BTZXJ2ZXJSZXF1ZXN0GiguZGFp",
            "c2kucHJvdG9zLnYxLlJlbW92ZU1jcFNlcnZlclJlc3BvbnNlEl4KC1RyaWdn",
            "ZXJTeW5jEiYuZGFpc2kucHJvdG9zLnYxLlRyaWdnZXJNY3BTeW5jUmVxdWVz",
            "dBonLmRhaXNpLnByb3Rvcy52MS5UcmlnZ2VyTWNwU3luY1Jlc3BvbnNlEmoK",
            "D0dldFNlcnZlclN0YXR1cxIqLmRhaXNpLnByb3Rvcy52MS5HZXRNY3BTZXJ2",
            "ZXJTdGF0dXNSZXF1ZXN0GisuZGFpc2kucHJvdG9zLnYxLkdldE1jcFNlcnZl",
            "clN0YXR1c1Jlc3BvbnNlYgZwcm90bzM="));
      // Links the decoded bytes to the runtime types. The dependency array must list descriptors
      // for the files the bytes import, and the enum array pairs McpAuthType and McpServerStatus
      // with the file's enums in order. The null third argument means there are no file-level
      // extensions. Each message entry gives the CLR type, its parser, property names in field
      // order, oneof names, and then nulls for nested enums, extensions and nested messages. For
      // example, UpdateMcpServerRequest lists seven properties and three oneof names (Name,
      // ServerUrl, AuthSecret), and ListMcpServersRequest passes null because it has no
      // properties. Entries are matched to messages by position, so a schema change needs the
      // bytes and this table updated together.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.WrappersReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Elvitia.Protos.V1.McpAuthType), typeof(global::Elvitia.Protos.V1.McpServerStatus), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.McpServerInfo), global::Elvitia.Protos.V1.McpServerInfo.Parser, new[]{ "Id", "AccountId", "Name", "ServerUrl", "AuthType", "Status", "DiscoveredResources", "SyncIntervalMinutes", "RepositoryId", "CreatedByUserId", "CreatedByUserName", "DateCreated", "DateLastSync", "LastError", "ResourcesSynced" }, new[]{ "LastError" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.McpDiscoveredResource), global::Elvitia.Protos.V1.McpDiscoveredResource.Parser, new[]{ "Uri", "Name", "MimeType", "Description", "Enabled", "DateLastSync" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.RegisterMcpServerRequest), global::Elvitia.Protos.V1.RegisterMcpServerRequest.Parser, new[]{ "Name", "ServerUrl", "AuthType", "AuthSecret", "SyncIntervalMinutes", "TargetRepositoryId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.RegisterMcpServerResponse), global::Elvitia.Protos.V1.RegisterMcpServerResponse.Parser, new[]{ "Success", "Error", "Server" }, new[]{ "Error" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.ListMcpServersRequest), global::Elvitia.Protos.V1.ListMcpServersRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.ListMcpServersResponse), global::Elvitia.Protos.V1.ListMcpServersResponse.Parser, new[]{ "Servers" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.GetMcpServerRequest), global::Elvitia.Protos.V1.GetMcpServerRequest.Parser, new[]{ "ServerId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.GetMcpServerResponse), global::Elvitia.Protos.V1.GetMcpServerResponse.Parser, new[]{ "Server" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.UpdateMcpServerRequest), global::Elvitia.Protos.V1.UpdateMcpServerRequest.Parser, new[]{ "ServerId", "Name", "ServerUrl", "AuthType", "AuthSecret", "SyncIntervalMinutes", "DiscoveredResources" }, new[]{ "Name", "ServerUrl", "AuthSecret" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.UpdateMcpServerResponse), global::Elvitia.Protos.V1.UpdateMcpServerResponse.Parser, new[]{ "Success", "Error", "Server" }, new[]{ "Error" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.RemoveMcpServerRequest), global::Elvitia.Protos.V1.RemoveMcpServerRequest.Parser, new[]{ "ServerId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.RemoveMcpServerResponse), global::Elvitia.Protos.V1.RemoveMcpServerResponse.Parser, new[]{ "Success", "Error" }, new[]{ "Error" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.TriggerMcpSyncRequest), global::Elvitia.Protos.V1.TriggerMcpSyncRequest.Parser, new[]{ "ServerId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.TriggerMcpSyncResponse), global::Elvitia.Protos.V1.TriggerMcpSyncResponse.Parser, new[]{ "Success", "Error" }, new[]{ "Error" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.GetMcpServerStatusRequest), global::Elvitia.Protos.V1.GetMcpServerStatusRequest.Parser, new[]{ "ServerId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.GetMcpServerStatusResponse), global::Elvitia.Protos.V1.GetMcpServerStatusResponse.Parser, new[]{ "Status", "LastError", "DateLastSync", "ResourcesSynced" }, new[]{ "LastError" }, null, null, null)
          }));
    }
    #endregion
  }
}
#endregion
