/*
 * Gives the coarse sign-in state of a user account: active or archived.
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
  /// Coarse sign-in state for a user account.
  /// </summary>
  public enum UserStatus {
    /// <summary>
    /// Active holds 0, so an account with no status set reads as active, not archived.
    /// </summary>
    [pbr::OriginalName("UserStatusActive")] Active = 0,
    [pbr::OriginalName("UserStatusArchived")] Archived = 1,
  }

  #endregion
}

#endregion Designer generated code
