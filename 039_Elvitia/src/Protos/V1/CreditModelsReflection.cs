#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Elvitia.Protos.V1 {

  /// <summary>Holder for reflection information generated from Protos/V1/Models/CreditModels.proto</summary>
  public static class CreditModelsReflection {

    #region Descriptor
    /// <summary>File descriptor for Protos/V1/Models/CreditModels.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Reading this getter triggers the static constructor if it has not run yet, so callers
      // always see a fully built descriptor; if building fails, the access throws a
      // TypeInitializationException rather than returning null.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only once, in the static constructor, and never changed afterwards, so every reader
    /// shares the same descriptor instance.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The CLR runs this at most once per application domain and makes other threads that touch the
    /// class wait until it finishes, so the descriptor is built exactly once even when several
    /// threads read it first at the same time.
    /// </summary>
    static CreditModelsReflection() {
      // The chunks are split only to keep lines short; string.Concat rejoins them in array order.
      // Reordering, trimming or editing any piece changes the decoded bytes, which either makes
      // the base64 decode or the descriptor parse throw, or silently describes different messages
      // than the CLR types listed below.
      string[] descriptorData = [
      "CiNQcm90b3MvVjEvTW9kZWxzL0NyZWRpdE1vZGVscy5wcm90bxIPZGFpc2ku",
      "cHJvdG9zLnYxGh9nb29nbGUvcHJvdG9idWYvdGltZXN0YW1wLnByb3RvIpkC",
      "ChFDcmVkaXRBY2NvdW50SW5mbxIRCglBY2NvdW50SWQYASABKAkSDwoHQmFs",
      "YW5jZRgCIAEoAxITCgtUb3RhbEVhcm5lZBgDIAEoAxISCgpUb3RhbFNwZW50",
      "GAQgASgDEhYKDlRvdGFsUHVyY2hhc2VkGAUgASgDEhsKE1Rva2VuRWFybk11",
      "bHRpcGxpZXIYBiABKAESHAoUVXB0aW1lRWFybk11bHRpcGxpZXIYByABKAES",
      "LwoLRGF0ZUNyZWF0ZWQYCCABKAsyGi5nb29nbGUucHJvdG9idWYuVGltZXN0",
      "YW1wEjMKD0RhdGVMYXN0VXBkYXRlZBgJIAEoCzIaLmdvb2dsZS5wcm90b2J1",
      "Zi5UaW1lc3RhbXAi2AEKFUNyZWRpdFRyYW5zYWN0aW9uSW5mbxIKCgJJZBgB",
      "IAEoCRIRCglBY2NvdW50SWQYAiABKAkSDAoEVHlwZRgDIAEoCRIOCgZBbW91",
      "bnQYBCABKAMSDwoHQmFsYW5jZRgFIAEoAxITCgtEZXNjcmlwdGlvbhgGIAEo",
      "CRIXCg9SZWxhdGVkRW50aXR5SWQYByABKAkSEgoKTXVsdGlwbGllchgIIAEo",
      "ARIvCgtEYXRlQ3JlYXRlZBgJIAEoCzIaLmdvb2dsZS5wcm90b2J1Zi5UaW1l",
      "c3RhbXAiLAoXR2V0Q3JlZGl0QWNjb3VudFJlcXVlc3QSEQoJQWNjb3VudElk",
      "GAEgASgJIk8KGEdldENyZWRpdEFjY291bnRSZXNwb25zZRIzCgdBY2NvdW50",
      "GAEgASgLMiIuZGFpc2kucHJvdG9zLnYxLkNyZWRpdEFjY291bnRJbmZvIlYK",
      "HEdldENyZWRpdFRyYW5zYWN0aW9uc1JlcXVlc3QSEQoJQWNjb3VudElkGAEg",
      "ASgJEhAKCFBhZ2VTaXplGAIgASgFEhEKCVBhZ2VJbmRleBgDIAEoBSJxCh1H",
      "ZXRDcmVkaXRUcmFuc2FjdGlvbnNSZXNwb25zZRI8CgxUcmFuc2FjdGlvbnMY",
      "ASADKAsyJi5kYWlzaS5wcm90b3MudjEuQ3JlZGl0VHJhbnNhY3Rpb25JbmZv",
      "EhIKClRvdGFsQ291bnQYAiABKAUioAEKFVNldE11bHRpcGxpZXJzUmVxdWVz",
      "dBIRCglBY2NvdW50SWQYASABKAkSIAoTVG9rZW5FYXJuTXVsdGlwbGllchgC",
      "IAEoAUgAiAEBEiEKFFVwdGltZUVhcm5NdWx0aXBsaWVyGAMgASgBSAGIAQFC",
      "FgoUX1Rva2VuRWFybk11bHRpcGxpZXJCFwoVX1VwdGltZUVhcm5NdWx0aXBs",
      "aWVyIk0KFlNldE11bHRpcGxpZXJzUmVzcG9uc2USMwoHQWNjb3VudBgBIAEo",
      "CzIiLmRhaXNpLnByb3Rvcy52MS5DcmVkaXRBY2NvdW50SW5mbyJQChZQdXJj",
      "aGFzZUNyZWRpdHNSZXF1ZXN0EhEKCUFjY291bnRJZBgBIAEoCRIOCgZBbW91",
      "bnQYAiABKAMSEwoLRGVzY3JpcHRpb24YAyABKAkiTgoXUHVyY2hhc2VDcmVk",
      "aXRzUmVzcG9uc2USMwoHQWNjb3VudBgBIAEoCzIiLmRhaXNpLnByb3Rvcy52",
      "MS5DcmVkaXRBY2NvdW50SW5mbyJOChRBZGp1c3RDcmVkaXRzUmVxdWVzdBIR",
      "CglBY2NvdW50SWQYASABKAkSDgoGQW1vdW50GAIgASgDEhMKC0Rlc2NyaXB0",
      "aW9uGAMgASgJIkwKFUFkanVzdENyZWRpdHNSZXNwb25zZRIzCgdBY2NvdW50",
      "GAEgASgLMiIuZGFpc2kucHJvdG9zLnYxLkNyZWRpdEFjY291bnRJbmZvIoUD",
      "ChFDcmVkaXRBbm9tYWx5SW5mbxIKCgJJZBgBIAEoCRIRCglBY2NvdW50SWQY",
      "AiABKAkSDgoGSG9zdElkGAMgASgJEioKBFR5cGUYBCABKA4yHC5kYWlzaS5w",
      "cm90b3MudjEuQW5vbWFseVR5cGUSMgoIU2V2ZXJpdHkYBSABKA4yIC5kYWlz",
      "aS5wcm90b3MudjEuQW5vbWFseVNldmVyaXR5EhMKC0Rlc2NyaXB0aW9uGAYg",
      "ASgJEg8KB0RldGFpbHMYByABKAkSLgoGU3RhdHVzGAggASgOMh4uZGFpc2ku",
      "cHJvdG9zLnYxLkFub21hbHlTdGF0dXMSLwoLRGF0ZUNyZWF0ZWQYCSABKAsy",
      "Gi5nb29nbGUucHJvdG9idWYuVGltZXN0YW1wEjUKDERhdGVSZXZpZXdlZBgK",
      "IAEoCzIaLmdvb2dsZS5wcm90b2J1Zi5UaW1lc3RhbXBIAIgBARISCgpSZXZp",
      "ZXdlZEJ5GAsgASgJQg8KDV9EYXRlUmV2aWV3ZWQizQEKGUdldENyZWRpdEFu",
      "b21hbGllc1JlcXVlc3QSEQoJQWNjb3VudElkGAEgASgJEi8KBFR5cGUYAiAB",
      "KA4yHC5kYWlzaS5wcm90b3MudjEuQW5vbWFseVR5cGVIAIgBARIzCgZTdGF0",
      "dXMYAyABKA4yHi5kYWlzaS5wcm90b3MudjEuQW5vbWFseVN0YXR1c0gBiAEB",
      "EhAKCFBhZ2VTaXplGAQgASgFEhEKCVBhZ2VJbmRleBgFIAEoBUIHCgVfVHlw",
      "ZUIJCgdfU3RhdHVzImcKGkdldENyZWRpdEFub21hbGllc1Jlc3BvbnNlEjUK",
      "CUFub21hbGllcxgBIAMoCzIiLmRhaXNpLnByb3Rvcy52MS5DcmVkaXRBbm9t",
      "YWx5SW5mbxISCgpUb3RhbENvdW50GAIgASgFIoQBChpSZXZpZXdDcmVkaXRB",
      "bm9tYWx5UmVxdWVzdBIRCglBbm9tYWx5SWQYASABKAkSEQoJQWNjb3VudElk",
      "GAIgASgJEjEKCU5ld1N0YXR1cxgDIAEoDjIeLmRhaXNpLnByb3Rvcy52MS5B",
      "bm9tYWx5U3RhdHVzEg0KBU5vdGVzGAQgASgJIlIKG1Jldmlld0NyZWRpdEFu",
      "b21hbHlSZXNwb25zZRIzCgdBbm9tYWx5GAEgASgLMiIuZGFpc2kucHJvdG9z",
      "LnYxLkNyZWRpdEFub21hbHlJbmZvKngKC0Fub21hbHlUeXBlEhEKDVJlY2Vp",
      "cHRSZXBsYXkQABISCg5JbmZsYXRlZFRva2VucxABEhYKElJlY2VpcHRWb2x1",
      "bWVTcGlrZRACEhIKDlplcm9Xb3JrVXB0aW1lEAMSFgoSQ2lyY3VsYXJDcmVk",
      "aXRGbG93EAQqXQoPQW5vbWFseVNldmVyaXR5EhYKEkFub21hbHlTZXZlcml0",
      "eUxvdxAAEhkKFUFub21hbHlTZXZlcml0eU1lZGl1bRABEhcKE0Fub21hbHlT",
      "ZXZlcml0eUhpZ2gQAip7Cg1Bbm9tYWx5U3RhdHVzEhUKEUFub21hbHlTdGF0",
      "dXNPcGVuEAASGQoVQW5vbWFseVN0YXR1c1Jldmlld2VkEAESGgoWQW5vbWFs",
      "eVN0YXR1c0Rpc21pc3NlZBACEhwKGEFub21hbHlTdGF0dXNBY3Rpb25UYWtl",
      "bhADYgZwcm90bzM="];
      // The first array lists the file's dependencies, here only the Timestamp descriptor, since
      // the messages use types from that file. The outer GeneratedClrTypeInfo gives the three enum
      // types, then one entry per message; these are matched to the descriptor's enums and
      // messages by position, so this order must follow the serialized file. Each entry carries
      // the message's static parser and its property names in field order. A non-null fourth array
      // names oneofs: for SetMultipliersRequest, CreditAnomalyInfo and GetCreditAnomaliesRequest
      // these back presence-tracked fields, so an unset multiplier, review date, type or status
      // differs from its default.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(global::System.Convert.FromBase64String(string.Concat(descriptorData)),
          [global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor],
          new pbr::GeneratedClrTypeInfo([typeof(global::Elvitia.Protos.V1.AnomalyType), typeof(global::Elvitia.Protos.V1.AnomalySeverity), typeof(global::Elvitia.Protos.V1.AnomalyStatus), ], null, [
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.CreditAccountInfo), global::Elvitia.Protos.V1.CreditAccountInfo.Parser, [ "AccountId", "Balance", "TotalEarned", "TotalSpent", "TotalPurchased", "TokenEarnMultiplier", "UptimeEarnMultiplier", "DateCreated", "DateLastUpdated" ], null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.CreditTransactionInfo), global::Elvitia.Protos.V1.CreditTransactionInfo.Parser, [ "Id", "AccountId", "Type", "Amount", "Balance", "Description", "RelatedEntityId", "Multiplier", "DateCreated" ], null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.GetCreditAccountRequest), global::Elvitia.Protos.V1.GetCreditAccountRequest.Parser, [ "AccountId" ], null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.GetCreditAccountResponse), global::Elvitia.Protos.V1.GetCreditAccountResponse.Parser, [ "Account" ], null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.GetCreditTransactionsRequest), global::Elvitia.Protos.V1.GetCreditTransactionsRequest.Parser, [ "AccountId", "PageSize", "PageIndex" ], null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.GetCreditTransactionsResponse), global::Elvitia.Protos.V1.GetCreditTransactionsResponse.Parser, [ "Transactions", "TotalCount" ], null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.SetMultipliersRequest), global::Elvitia.Protos.V1.SetMultipliersRequest.Parser, [ "AccountId", "TokenEarnMultiplier", "UptimeEarnMultiplier" ], [ "TokenEarnMultiplier", "UptimeEarnMultiplier" ], null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.SetMultipliersResponse), global::Elvitia.Protos.V1.SetMultipliersResponse.Parser, [ "Account" ], null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.PurchaseCreditsRequest), global::Elvitia.Protos.V1.PurchaseCreditsRequest.Parser, [ "AccountId", "Amount", "Description" ], null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.PurchaseCreditsResponse), global::Elvitia.Protos.V1.PurchaseCreditsResponse.Parser, [ "Account" ], null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.AdjustCreditsRequest), global::Elvitia.Protos.V1.AdjustCreditsRequest.Parser, [ "AccountId", "Amount", "Description" ], null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.AdjustCreditsResponse), global::Elvitia.Protos.V1.AdjustCreditsResponse.Parser, [ "Account" ], null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.CreditAnomalyInfo), global::Elvitia.Protos.V1.CreditAnomalyInfo.Parser, [ "Id", "AccountId", "HostId", "Type", "Severity", "Description", "Details", "Status", "DateCreated", "DateReviewed", "ReviewedBy" ], [ "DateReviewed" ], null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.GetCreditAnomaliesRequest), global::Elvitia.Protos.V1.GetCreditAnomaliesRequest.Parser, [ "AccountId", "Type", "Status", "PageSize", "PageIndex" ], [ "Type", "Status" ], null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.GetCreditAnomaliesResponse), global::Elvitia.Protos.V1.GetCreditAnomaliesResponse.Parser, [ "Anomalies", "TotalCount" ], null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.ReviewCreditAnomalyRequest), global::Elvitia.Protos.V1.ReviewCreditAnomalyRequest.Parser, [ "AnomalyId", "AccountId", "NewStatus", "Notes" ], null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Elvitia.Protos.V1.ReviewCreditAnomalyResponse), global::Elvitia.Protos.V1.ReviewCreditAnomalyResponse.Parser, [ "Anomaly" ], null, null, null, null)
          ]));
    }
    #endregion

  }
}

#endregion Designer generated code
