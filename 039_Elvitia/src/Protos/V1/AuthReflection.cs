/*
 * Exposes the protobuf file descriptor for the auth proto file, built once from an embedded
 * serialized descriptor. The static constructor decodes base64 text into descriptor bytes and
 * passes them, with the models file's descriptor as a dependency, to the Google.Protobuf
 * reflection API. The Descriptor property then returns that cached result.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;

namespace Elvitia.Protos.V1 {

  /// <summary>Holder for reflection information generated from Protos/V1/Auth.proto</summary>
  public static partial class AuthReflection {

    #region Descriptor
    /// <summary>File descriptor for Protos/V1/Auth.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Reading this first runs the static constructor, so the field is set before the first read
      // returns.
      get { return descriptor; }
    }
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs once, before the type is first used; if it throws, every later access raises
    /// TypeInitializationException.
    /// </summary>
    static AuthReflection() {
      // The literals join into one base64 text; splitting it over several lines does not change
      // the bytes.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChRQcm90b3MvVjEvQXV0aC5wcm90bxIPZGFpc2kucHJvdG9zLnYxGiFQcm90",
            "b3MvVjEvTW9kZWxzL0F1dGhNb2RlbHMucHJvdG8y5AUKCUF1dGhQcm90bxJk",
            "Cg9DcmVhdGVDbGllbnRLZXkSJy5kYWlzaS5wcm90b3MudjEuQ3JlYXRlQ2xp",
            "ZW50S2V5UmVxdWVzdBooLmRhaXNpLnByb3Rvcy52MS5DcmVhdGVDbGllbnRL",
            "ZXlSZXNwb25zZRJqChFWYWxpZGF0ZUNsaWVudEtleRIpLmRhaXNpLnByb3Rv",
            "cy52MS5WYWxpZGF0ZUNsaWVudEtleVJlcXVlc3QaKi5kYWlzaS5wcm90b3Mu",
            "djEuVmFsaWRhdGVDbGllbnRLZXlSZXNwb25zZRJbCgxTZW5kQXV0aENvZGUS",
            "JC5kYWlzaS5wcm90b3MudjEuU2VuZEF1dGhDb2RlUmVxdWVzdBolLmRhaXNp",
            "LnByb3Rvcy52MS5TZW5kQXV0aENvZGVSZXNwb25zZRJnChBWYWxpZGF0ZUF1",
            "dGhDb2RlEiguZGFpc2kucHJvdG9zLnYxLlZhbGlkYXRlQXV0aENvZGVSZXF1",
            "ZXN0GikuZGFpc2kucHJvdG9zLnYxLlZhbGlkYXRlQXV0aENvZGVSZXNwb25z",
            "ZRJzChRHZXRBdXRoZW50aWNhdGVkVXNlchIsLmRhaXNpLnByb3Rvcy52MS5H",
            "ZXRBdXRoZW50aWNhdGVkVXNlclJlcXVlc3QaLS5kYWlzaS5wcm90b3MudjEu",
            "R2V0QXV0aGVudGljYXRlZFVzZXJSZXNwb25zZRJkCg9EZWxldGVDbGllbnRL",
            "ZXkSJy5kYWlzaS5wcm90b3MudjEuRGVsZXRlQ2xpZW50S2V5UmVxdWVzdBoo",
            "LmRhaXNpLnByb3Rvcy52MS5EZWxldGVDbGllbnRLZXlSZXNwb25zZRJkCg9D",
            "aGVja1VzZXJFeGlzdHMSJy5kYWlzaS5wcm90b3MudjEuQ2hlY2tVc2VyRXhp",
            "c3RzUmVxdWVzdBooLmRhaXNpLnByb3Rvcy52MS5DaGVja1VzZXJFeGlzdHNS",
            "ZXNwb25zZWIGcHJvdG8z"));
      // The models descriptor is listed as a dependency so that types it defines can be resolved.
      // The three nulls register no enums, extensions or nested CLR types for this file.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Elvitia.Protos.V1.AuthModelsReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, null));
    }
    #endregion

  }
}

#endregion Designer generated code
