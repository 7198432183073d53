#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Elvitia.Protos.V1 {

  #region Enums
  /// <summary>
  /// Describes where a repository stores metadata and where its record content lives.
  /// </summary>
  public enum StorageLocations {
    /// <summary>
    /// Used for special account or trash roots that aggregate other repositories.
    /// </summary>
    [pbr::OriginalName("None")] None = 0,
    /// <summary>
    /// Only Local and Cloud place record content; None, the unset default, marks account or trash
    /// roots that aggregate others.
    /// </summary>
    [pbr::OriginalName("Local")] Local = 1,
    [pbr::OriginalName("Cloud")] Cloud = 2,
  }

  #endregion
}

#endregion Designer generated code
