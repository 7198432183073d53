#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Elvitia.Protos.V1 {

  #region Enums
  /// <summary>
  /// Describes the HOMR runtime family configured for one peer backend.
  /// </summary>
  public enum BackendRuntimes {
    /// <summary>
    /// Let HOMR detect the best compatible backend for the current machine.
    /// </summary>
    [pbr::OriginalName("Auto")] Auto = 0,
    /// <summary>
    /// Use CUDA first and fall back to CPU runtimes when unavailable.
    /// </summary>
    [pbr::OriginalName("Cuda")] Cuda = 1,
    /// <summary>
    /// Use Vulkan first and fall back to CPU runtimes when unavailable.
    /// </summary>
    [pbr::OriginalName("Vulkan")] Vulkan = 2,
    /// <summary>
    /// Force the CPU AVX runtime without the 2-specific instruction assumption.
    /// </summary>
    [pbr::OriginalName("Avx")] Avx = 3,
    /// <summary>
    /// Allow the CPU AVX 2 runtime when the machine supports it.
    /// </summary>
    [pbr::OriginalName("Avx2")] Avx2 = 4,
    /// <summary>
    /// Allow the CPU AVX 512 runtime when the machine supports it.
    /// </summary>
    [pbr::OriginalName("Avx512")] Avx512 = 5,
  }

  #endregion
}

#endregion Designer generated code
