/*
 * Records whether a private host network run by an Orc has been approved. The numbers are not an
 * order: Archived is 1 and Approved is 2, so compare by name, not by size.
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
  /// Describes the approval state for an Orc-operated private Host Network.
  /// </summary>
  public enum NetworkStatus {
    /// <summary>
    /// An unset status reads as Unapproved.
    /// </summary>
    [pbr::OriginalName("NetworkStatusUnapproved")] Unapproved = 0,
    [pbr::OriginalName("NetworkStatusArchived")] Archived = 1,
    [pbr::OriginalName("NetworkStatusApproved")] Approved = 2,
  }

  #endregion
}

#endregion Designer generated code
