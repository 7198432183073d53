#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Elvitia.Protos.V1 {

  /// <summary>Holder for reflection information of the marketplace service definition.</summary>
  public static partial class MarketplaceReflection {

    #region Descriptor
    /// <summary>File descriptor for the marketplace service definition.</summary>
    public static pbr::FileDescriptor Descriptor {
      // No null check is needed here, because the static constructor has assigned the field before
      // any read. If that constructor threw, every access to this property instead raises
      // TypeInitializationException for the rest of the process.
      get { return descriptor; }
    }
    /// <summary>
    /// Only the static constructor writes this field, and it runs at most once. After that, every
    /// caller shares the same descriptor instance.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The CLR runs this once and serializes concurrent first accesses, so no locking is written
    /// here. Reading MarketplaceModelsReflection.Descriptor inside it forces that class to
    /// initialize first. That way the dependency's descriptor exists before it is passed in below.
    /// </summary>
    static MarketplaceReflection() {
      // The literal pieces are joined before decoding, so where the string is split has no effect
      // on the bytes. Only the full concatenation must be valid base64 of a serialized descriptor.
      // Any edit that breaks this makes FromBase64String throw FormatException, and that fails
      // type initialization permanently. The bytes are meant to be regenerated from the schema
      // rather than changed by hand.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChtQcm90b3MvVjEvTWFya2V0cGxhY2UucHJvdG8SD2RhaXNpLnByb3Rvcy52",
            "MRooUHJvdG9zL1YxL01vZGVscy9NYXJrZXRwbGFjZU1vZGVscy5wcm90bzK1",
            "GQoQTWFya2V0cGxhY2VQcm90bxJqChFCcm93c2VNYXJrZXRwbGFjZRIpLmRh",
            "aXNpLnByb3Rvcy52MS5Ccm93c2VNYXJrZXRwbGFjZVJlcXVlc3QaKi5kYWlz",
            "aS5wcm90b3MudjEuQnJvd3NlTWFya2V0cGxhY2VSZXNwb25zZRJtChJHZXRN",
            "YXJrZXRwbGFjZUl0ZW0SKi5kYWlzaS5wcm90b3MudjEuR2V0TWFya2V0cGxh",
            "Y2VJdGVtUmVxdWVzdBorLmRhaXNpLnByb3Rvcy52MS5HZXRNYXJrZXRwbGFj",
            "ZUl0ZW1SZXNwb25zZRJ2ChVDcmVhdGVNYXJrZXRwbGFjZUl0ZW0SLS5kYWlz",
            "aS5wcm90b3MudjEuQ3JlYXRlTWFya2V0cGxhY2VJdGVtUmVxdWVzdBouLmRh",
            "aXNpLnByb3Rvcy52MS5DcmVhdGVNYXJrZXRwbGFjZUl0ZW1SZXNwb25zZRJ2",
            "ChVVcGRhdGVNYXJrZXRwbGFjZUl0ZW0SLS5kYWlzaS5wcm90b3MudjEuVXBk",
            "YXRlTWFya2V0cGxhY2VJdGVtUmVxdWVzdBouLmRhaXNpLnByb3Rvcy52MS5V",
            "cGRhdGVNYXJrZXRwbGFjZUl0ZW1SZXNwb25zZRJgCg1VcGxvYWRQYWNrYWdl",
            "EiUuZGFpc2kucHJvdG9zLnYxLlVwbG9hZFBhY2thZ2VSZXF1ZXN0GiYuZGFp",
            "c2kucHJvdG9zLnYxLlVwbG9hZFBhY2thZ2VSZXNwb25zZSgBEnwKF1B1cmNo",
            "YXNlTWFya2V0cGxhY2VJdGVtEi8uZGFpc2kucHJvdG9zLnYxLlB1cmNoYXNl",
            "TWFya2V0cGxhY2VJdGVtUmVxdWVzdBowLmRhaXNpLnByb3Rvcy52MS5QdXJj",
            "aGFzZU1hcmtldHBsYWNlSXRlbVJlc3BvbnNlEmEKDkdldE15UHVyY2hhc2Vz",
            "EiYuZGFpc2kucHJvdG9zLnYxLkdldE15UHVyY2hhc2VzUmVxdWVzdBonLmRh",
            "aXNpLnByb3Rvcy52MS5HZXRNeVB1cmNoYXNlc1Jlc3BvbnNlEmcKEENoZWNr",
            "RW50aXRsZW1lbnQSKC5kYWlzaS5wcm90b3MudjEuQ2hlY2tFbnRpdGxlbWVu",
            "dFJlcXVlc3QaKS5kYWlzaS5wcm90b3MudjEuQ2hlY2tFbnRpdGxlbWVudFJl",
            "c3BvbnNlEm0KEkdldFByb3ZpZGVyUHJvZmlsZRIqLmRhaXNpLnByb3Rvcy52",
            "MS5HZXRQcm92aWRlclByb2ZpbGVSZXF1ZXN0GisuZGFpc2kucHJvdG9zLnYx",
            "LkdldFByb3ZpZGVyUHJvZmlsZVJlc3BvbnNlEnYKFUNyZWF0ZVByb3ZpZGVy",
            "UHJvZmlsZRItLmRhaXNpLnByb3Rvcy52MS5DcmVhdGVQcm92aWRlclByb2Zp",
            "bGVSZXF1ZXN0Gi4uZGFpc2kucHJvdG9zLnYxLkNyZWF0ZVByb3ZpZGVyUHJv",
            "ZmlsZVJlc3BvbnNlEnYKFVVwZGF0ZVByb3ZpZGVyUHJvZmlsZRItLmRhaXNp",
            "LnByb3Rvcy52MS5VcGRhdGVQcm92aWRlclByb2ZpbGVSZXF1ZXN0Gi4uZGFp",
            "c2kucHJvdG9zLnYxLlVwZGF0ZVByb3ZpZGVyUHJvZmlsZVJlc3BvbnNlEnYK",
            "FUdldFBlbmRpbmdSZXZpZXdJdGVtcxItLmRhaXNpLnByb3Rvcy52MS5HZXRQ",
            "ZW5kaW5nUmV2aWV3SXRlbXNSZXF1ZXN0Gi4uZGFpc2kucHJvdG9zLnYxLkdl",
            "dFBlbmRpbmdSZXZpZXdJdGVtc1Jlc3BvbnNlEnYKFVJldmlld01hcmtldHBs",
            "YWNlSXRlbRItLmRhaXNpLnByb3Rvcy52MS5SZXZpZXdNYXJrZXRwbGFjZUl0",
            "ZW1SZXF1ZXN0Gi4uZGFpc2kucHJvdG9zLnYxLlJldmlld01hcmtldHBsYWNl",
            "SXRlbVJlc3BvbnNlEoUBChpHZXRQZW5kaW5nUHJvdmlkZXJQcm9maWxlcxIy",
            "LmRhaXNpLnByb3Rvcy52MS5HZXRQZW5kaW5nUHJvdmlkZXJQcm9maWxlc1Jl",
            "cXVlc3QaMy5kYWlzaS5wcm90b3MudjEuR2V0UGVuZGluZ1Byb3ZpZGVyUHJv",
            "ZmlsZXNSZXNwb25zZRJ2ChVSZXZpZXdQcm92aWRlclByb2ZpbGUSLS5kYWlz",
            "aS5wcm90b3MudjEuUmV2aWV3UHJvdmlkZXJQcm9maWxlUmVxdWVzdBouLmRh",
            "aXNpLnByb3Rvcy52MS5SZXZpZXdQcm92aWRlclByb2ZpbGVSZXNwb25zZRJn",
            "ChBVcGdyYWRlVG9QcmVtaXVtEiguZGFpc2kucHJvdG9zLnYxLlVwZ3JhZGVU",
            "b1ByZW1pdW1SZXF1ZXN0GikuZGFpc2kucHJvdG9zLnYxLlVwZ3JhZGVUb1By",
            "ZW1pdW1SZXNwb25zZRJeCg1DYW5jZWxQcmVtaXVtEiUuZGFpc2kucHJvdG9z",
            "LnYxLkNhbmNlbFByZW1pdW1SZXF1ZXN0GiYuZGFpc2kucHJvdG9zLnYxLkNh",
            "bmNlbFByZW1pdW1SZXNwb25zZRJwChNHZXRQcmVtaXVtUHJvdmlkZXJzEisu",
            "ZGFpc2kucHJvdG9zLnYxLkdldFByZW1pdW1Qcm92aWRlcnNSZXF1ZXN0Giwu",
            "ZGFpc2kucHJvdG9zLnYxLkdldFByZW1pdW1Qcm92aWRlcnNSZXNwb25zZRJk",
            "Cg9TZXRJdGVtRmVhdHVyZWQSJy5kYWlzaS5wcm90b3MudjEuU2V0SXRlbUZl",
            "YXR1cmVkUmVxdWVzdBooLmRhaXNpLnByb3Rvcy52MS5TZXRJdGVtRmVhdHVy",
            "ZWRSZXNwb25zZRJ5ChZHZXRNYXJrZXRwbGFjZVNldHRpbmdzEi4uZGFpc2ku",
            "cHJvdG9zLnYxLkdldE1hcmtldHBsYWNlU2V0dGluZ3NSZXF1ZXN0Gi8uZGFp",
            "c2kucHJvdG9zLnYxLkdldE1hcmtldHBsYWNlU2V0dGluZ3NSZXNwb25zZRJt",
            "ChJVcGxvYWRQcm92aWRlckxvZ28SKi5kYWlzaS5wcm90b3MudjEuVXBsb2Fk",
            "UHJvdmlkZXJMb2dvUmVxdWVzdBorLmRhaXNpLnByb3Rvcy52MS5VcGxvYWRQ",
            "cm92aWRlckxvZ29SZXNwb25zZRJkCg9HZXRBbGxQcm92aWRlcnMSJy5kYWlz",
            "aS5wcm90b3MudjEuR2V0QWxsUHJvdmlkZXJzUmVxdWVzdBooLmRhaXNpLnBy",
            "b3Rvcy52MS5HZXRBbGxQcm92aWRlcnNSZXNwb25zZRJ5ChZBZG1pblNldFBy",
            "b3ZpZGVyU3RhdHVzEi4uZGFpc2kucHJvdG9zLnYxLkFkbWluU2V0UHJvdmlk",
            "ZXJTdGF0dXNSZXF1ZXN0Gi8uZGFpc2kucHJvdG9zLnYxLkFkbWluU2V0UHJv",
            "dmlkZXJTdGF0dXNSZXNwb25zZRJ8ChdBZG1pblNldFByb3ZpZGVyUHJlbWl1",
            "bRIvLmRhaXNpLnByb3Rvcy52MS5BZG1pblNldFByb3ZpZGVyUHJlbWl1bVJl",
            "cXVlc3QaMC5kYWlzaS5wcm90b3MudjEuQWRtaW5TZXRQcm92aWRlclByZW1p",
            "dW1SZXNwb25zZRJzChRBZG1pblNldFJldmVudWVTaGFyZRIsLmRhaXNpLnBy",
            "b3Rvcy52MS5BZG1pblNldFJldmVudWVTaGFyZVJlcXVlc3QaLS5kYWlzaS5w",
            "cm90b3MudjEuQWRtaW5TZXRSZXZlbnVlU2hhcmVSZXNwb25zZRKRAQoeQWRt",
            "aW5VcGRhdGVNYXJrZXRwbGFjZVNldHRpbmdzEjYuZGFpc2kucHJvdG9zLnYx",
            "LkFkbWluVXBkYXRlTWFya2V0cGxhY2VTZXR0aW5nc1JlcXVlc3QaNy5kYWlz",
            "aS5wcm90b3MudjEuQWRtaW5VcGRhdGVNYXJrZXRwbGFjZVNldHRpbmdzUmVz",
            "cG9uc2USZwoQR2V0UHJvdmlkZXJJdGVtcxIoLmRhaXNpLnByb3Rvcy52MS5H",
            "ZXRQcm92aWRlckl0ZW1zUmVxdWVzdBopLmRhaXNpLnByb3Rvcy52MS5HZXRQ",
            "cm92aWRlckl0ZW1zUmVzcG9uc2USfwoYQWRtaW5SZXNldFByb3ZpZGVyUGF5",
            "b3V0EjAuZGFpc2kucHJvdG9zLnYxLkFkbWluUmVzZXRQcm92aWRlclBheW91",
            "dFJlcXVlc3QaMS5kYWlzaS5wcm90b3MudjEuQWRtaW5SZXNldFByb3ZpZGVy",
            "UGF5b3V0UmVzcG9uc2ViBnByb3RvMw=="));
      // FromGeneratedCode parses the bytes and resolves each type name the descriptor references
      // against the files in the dependency array. That array must therefore supply every file the
      // serialized descriptor imports, in the order it lists them. If a name cannot be resolved,
      // building the descriptor fails. Passing null for all three arguments of
      // GeneratedClrTypeInfo binds no generated enum, extension or message CLR types to this file.
      // Only the types from the dependency carry CLR classes.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Elvitia.Protos.V1.MarketplaceModelsReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, null));
    }
    #endregion

  }
}

#endregion Designer generated code
