/*
 * Builds the protobuf file descriptor for a schema once per process and exposes it through a
 * static property. The static constructor decodes an embedded base64 blob into descriptor bytes.
 * It then passes those bytes, with the already built descriptor of an imported file, to the
 * protobuf runtime.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;

using grpc = global::Grpc.Core;

namespace Elvitia.Protos.V1 {
  public static partial class SkillsReflection {

    #region Descriptor
    /// <summary>
    /// Reading this property first runs the static constructor, so callers never get the field
    /// before it is assigned.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only in the static constructor and left unchanged after that.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs this at most once, before the first use of any static member. If it throws,
    /// later uses of the type fail with TypeInitializationException.
    /// </summary>
    static SkillsReflection() {
      // The pieces are joined before decoding because a base64 group can span two lines. Malformed
      // input would raise FormatException here.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChZQcm90b3MvVjEvU2tpbGxzLnByb3RvEg9kYWlzaS5wcm90b3MudjEaIlBy",
            "b3Rvcy9WMS9Nb2RlbHMvU2tpbGxNb2RlbHMucHJvdG8yxgYKC1NraWxsc1By",
            "b3RvEm0KEkdldFNraWxsc0J5QWNjb3VudBIqLmRhaXNpLnByb3Rvcy52MS5H",
            "ZXRTa2lsbHNCeUFjY291bnRSZXF1ZXN0GisuZGFpc2kucHJvdG9zLnYxLkdl",
            "dFNraWxsc0J5QWNjb3VudFJlc3BvbnNlElsKDEdldFNraWxsQnlJZBIkLmRh",
            "aXNpLnByb3Rvcy52MS5HZXRTa2lsbEJ5SWRSZXF1ZXN0GiUuZGFpc2kucHJv",
            "dG9zLnYxLkdldFNraWxsQnlJZFJlc3BvbnNlElgKC0NyZWF0ZVNraWxsEiMu",
            "ZGFpc2kucHJvdG9zLnYxLkNyZWF0ZVNraWxsUmVxdWVzdBokLmRhaXNpLnBy",
            "b3Rvcy52MS5DcmVhdGVTa2lsbFJlc3BvbnNlElgKC1VwZGF0ZVNraWxsEiMu",
            "ZGFpc2kucHJvdG9zLnYxLlVwZGF0ZVNraWxsUmVxdWVzdBokLmRhaXNpLnBy",
            "b3Rvcy52MS5VcGRhdGVTa2lsbFJlc3BvbnNlEnkKFkdldFBlbmRpbmdSZXZp",
            "ZXdTa2lsbHMSLi5kYWlzaS5wcm90b3MudjEuR2V0UGVuZGluZ1Jldmlld1Nr",
            "aWxsc1JlcXVlc3QaLy5kYWlzaS5wcm90b3MudjEuR2V0UGVuZGluZ1Jldmll",
            "d1NraWxsc1Jlc3BvbnNlEmoKEUNyZWF0ZVNraWxsUmV2aWV3EikuZGFpc2ku",
            "cHJvdG9zLnYxLkNyZWF0ZVNraWxsUmV2aWV3UmVxdWVzdBoqLmRhaXNpLnBy",
            "b3Rvcy52MS5DcmVhdGVTa2lsbFJldmlld1Jlc3BvbnNlEmQKD0dldFNraWxs",
            "UmV2aWV3cxInLmRhaXNpLnByb3Rvcy52MS5HZXRTa2lsbFJldmlld3NSZXF1",
            "ZXN0GiguZGFpc2kucHJvdG9zLnYxLkdldFNraWxsUmV2aWV3c1Jlc3BvbnNl",
            "EmoKEUdldFJlcXVpcmVkU2tpbGxzEikuZGFpc2kucHJvdG9zLnYxLkdldFJl",
            "cXVpcmVkU2tpbGxzUmVxdWVzdBoqLmRhaXNpLnByb3Rvcy52MS5HZXRSZXF1",
            "aXJlZFNraWxsc1Jlc3BvbnNlYgZwcm90bzM="));
      // The runtime resolves types that this file references through the dependency array. Reading
      // that descriptor also forces SkillModelsReflection to initialize first. The three nulls
      // register no generated enums, extensions or message types for this file.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Elvitia.Protos.V1.SkillModelsReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, null));
    }
    #endregion

  }
}

#endregion Designer generated code
