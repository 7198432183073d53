/*
 * Classifies a repository as an account root, trash, private or custom repository. Each member's
 * wire number is fixed, so a new type goes after Custom.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Elvitia.Protos.V1 {

  #region Enums
  /// <summary>
  /// Classification of a repository aggregated from repository preferences.
  /// </summary>
  public enum RepositoryType {
    /// <summary>
    /// Account is 0, the value that an unset type reads as.
    /// </summary>
    [pbr::OriginalName("RepositoryTypeAccount")] Account = 0,
    [pbr::OriginalName("RepositoryTypeTrash")] Trash = 1,
    [pbr::OriginalName("RepositoryTypePrivate")] Private = 2,
    [pbr::OriginalName("RepositoryTypeCustom")] Custom = 3,
  }

  #endregion
}

#endregion Designer generated code
