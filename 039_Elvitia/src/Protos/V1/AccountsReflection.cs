/*
 * Builds, once per process, the protobuf file descriptor for Protos/V1/Accounts.proto and exposes
 * it through a read-only static property. The static constructor decodes an embedded Base64
 * serialized descriptor and links it against AccountModelsReflection's descriptor as its
 * dependency. It then stores the result in a private field that the Descriptor getter returns.
 * Reading the dependency's Descriptor during construction runs that class's type initializer
 * first, so it is built before this one.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Elvitia.Protos.V1 {

  /// <summary>Holder for reflection information generated from Protos/V1/Accounts.proto</summary>
  public static partial class AccountsReflection {
    #region Descriptor
    /// <summary>File descriptor for Protos/V1/Accounts.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // The first read of this property runs the static constructor, so the field has already been
      // assigned when it is returned.
      get { return descriptor; }
    }
    /// <summary>
    /// This is assigned only in the static constructor and never reassigned in this class.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs this at most once, before the first static member access. If it throws,
    /// later accesses fail with TypeInitializationException.
    /// </summary>
    static AccountsReflection() {
      // The string fragments are concatenated and then decoded from Base64 into the serialized
      // descriptor bytes. A corrupted fragment makes this throw FormatException, which in turn
      // makes the whole type unusable.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChhQcm90b3MvVjEvQWNjb3VudHMucHJvdG8SD2RhaXNpLnByb3Rvcy52MRok",
            "UHJvdG9zL1YxL01vZGVscy9BY2NvdW50TW9kZWxzLnByb3RvMuILCg1BY2Nv",
            "dW50c1Byb3RvEk4KA0dldBIiLmRhaXNpLnByb3Rvcy52MS5HZXRBY2NvdW50",
            "UmVxdWVzdBojLmRhaXNpLnByb3Rvcy52MS5HZXRBY2NvdW50UmVzcG9uc2US",
            "VwoGVXBkYXRlEiUuZGFpc2kucHJvdG9zLnYxLlVwZGF0ZUFjY291bnRSZXF1",
            "ZXN0GiYuZGFpc2kucHJvdG9zLnYxLlVwZGF0ZUFjY291bnRSZXNwb25zZRJV",
            "CgpDcmVhdGVVc2VyEiIuZGFpc2kucHJvdG9zLnYxLkNyZWF0ZVVzZXJSZXF1",
            "ZXN0GiMuZGFpc2kucHJvdG9zLnYxLkNyZWF0ZVVzZXJSZXNwb25zZRJMCgdH",
            "ZXRVc2VyEh8uZGFpc2kucHJvdG9zLnYxLkdldFVzZXJSZXF1ZXN0GiAuZGFp",
            "c2kucHJvdG9zLnYxLkdldFVzZXJSZXNwb25zZRJPCghHZXRVc2VycxIgLmRh",
            "aXNpLnByb3Rvcy52MS5HZXRVc2Vyc1JlcXVlc3QaIS5kYWlzaS5wcm90b3Mu",
            "djEuR2V0VXNlcnNSZXNwb25zZRJYCgtBcmNoaXZlVXNlchIjLmRhaXNpLnBy",
            "b3Rvcy52MS5BcmNoaXZlVXNlclJlcXVlc3QaJC5kYWlzaS5wcm90b3MudjEu",
            "QXJjaGl2ZVVzZXJSZXNwb25zZRJVCgpVcGRhdGVVc2VyEiIuZGFpc2kucHJv",
            "dG9zLnYxLlVwZGF0ZVVzZXJSZXF1ZXN0GiMuZGFpc2kucHJvdG9zLnYxLlVw",
            "ZGF0ZVVzZXJSZXNwb25zZRJnChBBZG1pbkdldEFjY291bnRzEiguZGFpc2ku",
            "cHJvdG9zLnYxLkFkbWluR2V0QWNjb3VudHNSZXF1ZXN0GikuZGFpc2kucHJv",
            "dG9zLnYxLkFkbWluR2V0QWNjb3VudHNSZXNwb25zZRJkCg9BZG1pbkdldEFj",
            "Y291bnQSJy5kYWlzaS5wcm90b3MudjEuQWRtaW5HZXRBY2NvdW50UmVxdWVz",
            "dBooLmRhaXNpLnByb3Rvcy52MS5BZG1pbkdldEFjY291bnRSZXNwb25zZRJo",
            "ChJBZG1pblVwZGF0ZUFjY291bnQSKi5kYWlzaS5wcm90b3MudjEuQWRtaW5V",
            "cGRhdGVBY2NvdW50UmVxdWVzdBomLmRhaXNpLnByb3Rvcy52MS5VcGRhdGVB",
            "Y2NvdW50UmVzcG9uc2USfAoXQWRtaW5BdWRpdENyZWRpdEJhbGFuY2USLy5k",
            "YWlzaS5wcm90b3MudjEuQWRtaW5BdWRpdENyZWRpdEJhbGFuY2VSZXF1ZXN0",
            "GjAuZGFpc2kucHJvdG9zLnYxLkFkbWluQXVkaXRDcmVkaXRCYWxhbmNlUmVz",
            "cG9uc2USbgoVQWRtaW5TZXRTdG9yYWdlTGltaXRzEi0uZGFpc2kucHJvdG9z",
            "LnYxLkFkbWluU2V0U3RvcmFnZUxpbWl0c1JlcXVlc3QaJi5kYWlzaS5wcm90",
            "b3MudjEuVXBkYXRlQWNjb3VudFJlc3BvbnNlEnMKFEFkbWluR2V0QWNjb3Vu",
            "dFVzZXJzEiwuZGFpc2kucHJvdG9zLnYxLkFkbWluR2V0QWNjb3VudFVzZXJz",
            "UmVxdWVzdBotLmRhaXNpLnByb3Rvcy52MS5BZG1pbkdldEFjY291bnRVc2Vy",
            "c1Jlc3BvbnNlEnMKFEFkbWluR2V0QWNjb3VudEhvc3RzEiwuZGFpc2kucHJv",
            "dG9zLnYxLkFkbWluR2V0QWNjb3VudEhvc3RzUmVxdWVzdBotLmRhaXNpLnBy",
            "b3Rvcy52MS5BZG1pbkdldEFjY291bnRIb3N0c1Jlc3BvbnNlEnAKE0FkbWlu",
            "R2V0QWNjb3VudEFwcHMSKy5kYWlzaS5wcm90b3MudjEuQWRtaW5HZXRBY2Nv",
            "dW50QXBwc1JlcXVlc3QaLC5kYWlzaS5wcm90b3MudjEuQWRtaW5HZXRBY2Nv",
            "dW50QXBwc1Jlc3BvbnNlYgZwcm90bzM="));
      // FromGeneratedCode resolves imported type references against the dependency array, so that
      // array must match the proto's imports. The three null arguments register no top-level
      // enums, extensions or message types for this file.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Elvitia.Protos.V1.AccountModelsReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, null));
    }
    #endregion

  }
}
#endregion Designer generated code
