#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;
using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;
using stream = global::System.IO;
namespace Elvitia.Protos.V1 {

  /// <summary>Holder for reflection information generated from Protos/V1/Hosts.proto</summary>
  public static class HostsReflection {
    /// <summary>File descriptor for Protos/V1/Hosts.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only by the static constructor, which the runtime runs before the first access to
    /// Descriptor.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    static HostsReflection() {
      // The joined chunks hold the serialized descriptor bytes; malformed base64 would throw here
      // and surface as a TypeInitializationException.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChVQcm90b3MvVjEvSG9zdHMucHJvdG8SD2RhaXNpLnByb3Rvcy52MRohUHJv",
            "dG9zL1YxL01vZGVscy9Ib3N0TW9kZWxzLnByb3RvMpkECgpIb3N0c1Byb3Rv",
            "Ek8KCEdldEhvc3RzEiAuZGFpc2kucHJvdG9zLnYxLkdldEhvc3RzUmVxdWVz",
            "dBohLmRhaXNpLnByb3Rvcy52MS5HZXRIb3N0c1Jlc3BvbnNlElcKCFJlZ2lz",
            "dGVyEiQuZGFpc2kucHJvdG9zLnYxLlJlZ2lzdGVySG9zdFJlcXVlc3QaJS5k",
            "YWlzaS5wcm90b3MudjEuUmVnaXN0ZXJIb3N0UmVzcG9uc2USUQoGVXBkYXRl",
            "EiIuZGFpc2kucHJvdG9zLnYxLlVwZGF0ZUhvc3RSZXF1ZXN0GiMuZGFpc2ku",
            "cHJvdG9zLnYxLlVwZGF0ZUhvc3RSZXNwb25zZRJbCgxHZXRTZWNyZXRLZXkS",
            "JC5kYWlzaS5wcm90b3MudjEuR2V0U2VjcmV0S2V5UmVxdWVzdBolLmRhaXNp",
            "LnByb3Rvcy52MS5HZXRTZWNyZXRLZXlSZXNwb25zZRJUCgdBcmNoaXZlEiMu",
            "ZGFpc2kucHJvdG9zLnYxLkFyY2hpdmVIb3N0UmVxdWVzdBokLmRhaXNpLnBy",
            "b3Rvcy52MS5BcmNoaXZlSG9zdFJlc3BvbnNlElsKDEdldEhvc3RTdGF0cxIk",
            "LmRhaXNpLnByb3Rvcy52MS5HZXRIb3N0U3RhdHNSZXF1ZXN0GiUuZGFpc2ku",
            "cHJvdG9zLnYxLkdldEhvc3RTdGF0c1Jlc3BvbnNlYgZwcm90bzM="));
      // The host models descriptor is the only dependency, so it is built first; null type info
      // registers no generated messages, enums or extensions here.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Elvitia.Protos.V1.HostModelsReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, null));
    }
  }
}

#endregion Designer generated code
