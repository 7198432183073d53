/*
 * Builds the protobuf file descriptor for Protos/V1/Releases.proto once per process and exposes it
 * through a read-only property. The static constructor decodes an embedded base64 descriptor,
 * links it to the release models descriptor it depends on, and stores the result for every later
 * caller.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Elvitia.Protos.V1 {

  /// <summary>Holder for reflection information generated from Protos/V1/Releases.proto</summary>
  public static class ReleasesReflection {
    #region Descriptor
    /// <summary>
    /// Assigned only in the static constructor, which runs before any static member is read, so
    /// callers never see it unset.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The first read of this property triggers the static constructor.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    static ReleasesReflection() {
      // The chunks are joined and then decoded as one base64 string; malformed text would make
      // FromBase64String throw.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChhQcm90b3MvVjEvUmVsZWFzZXMucHJvdG8SD2RhaXNpLnByb3Rvcy52MRok",
            "UHJvdG9zL1YxL01vZGVscy9SZWxlYXNlTW9kZWxzLnByb3RvMrEGCg1SZWxl",
            "YXNlc1Byb3RvElcKBkNyZWF0ZRIlLmRhaXNpLnByb3Rvcy52MS5DcmVhdGVS",
            "ZWxlYXNlUmVxdWVzdBomLmRhaXNpLnByb3Rvcy52MS5DcmVhdGVSZWxlYXNl",
            "UmVzcG9uc2USWAoLR2V0UmVsZWFzZXMSIy5kYWlzaS5wcm90b3MudjEuR2V0",
            "UmVsZWFzZXNSZXF1ZXN0GiQuZGFpc2kucHJvdG9zLnYxLkdldFJlbGVhc2Vz",
            "UmVzcG9uc2USZwoQR2V0QWN0aXZlUmVsZWFzZRIoLmRhaXNpLnByb3Rvcy52",
            "MS5HZXRBY3RpdmVSZWxlYXNlUmVxdWVzdBopLmRhaXNpLnByb3Rvcy52MS5H",
            "ZXRBY3RpdmVSZWxlYXNlUmVzcG9uc2USXQoIQWN0aXZhdGUSJy5kYWlzaS5w",
            "cm90b3MudjEuQWN0aXZhdGVSZWxlYXNlUmVxdWVzdBooLmRhaXNpLnByb3Rv",
            "cy52MS5BY3RpdmF0ZVJlbGVhc2VSZXNwb25zZRJhCg5UcmlnZ2VyUmVsZWFz",
            "ZRImLmRhaXNpLnByb3Rvcy52MS5UcmlnZ2VyUmVsZWFzZVJlcXVlc3QaJy5k",
            "YWlzaS5wcm90b3MudjEuVHJpZ2dlclJlbGVhc2VSZXNwb25zZRJhCg5HZXRC",
            "b3RSZWxlYXNlcxImLmRhaXNpLnByb3Rvcy52MS5HZXRCb3RSZWxlYXNlc1Jl",
            "cXVlc3QaJy5kYWlzaS5wcm90b3MudjEuR2V0Qm90UmVsZWFzZXNSZXNwb25z",
            "ZRJwChNHZXRBY3RpdmVCb3RSZWxlYXNlEisuZGFpc2kucHJvdG9zLnYxLkdl",
            "dEFjdGl2ZUJvdFJlbGVhc2VSZXF1ZXN0GiwuZGFpc2kucHJvdG9zLnYxLkdl",
            "dEFjdGl2ZUJvdFJlbGVhc2VSZXNwb25zZRJtChJBY3RpdmF0ZUJvdFJlbGVh",
            "c2USKi5kYWlzaS5wcm90b3MudjEuQWN0aXZhdGVCb3RSZWxlYXNlUmVxdWVz",
            "dBorLmRhaXNpLnByb3Rvcy52MS5BY3RpdmF0ZUJvdFJlbGVhc2VSZXNwb25z",
            "ZWIGcHJvdG8z"));
      // Reading ReleaseModelsReflection.Descriptor initializes that dependency first. The null
      // arguments bind no enums, extensions or message classes to this file.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Elvitia.Protos.V1.ReleaseModelsReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, null));
    }
    #endregion
  }
}

#endregion Designer generated code
