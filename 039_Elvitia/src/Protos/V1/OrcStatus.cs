/*
 * Gives the operating state of an Orc instance: offline, online, under maintenance or archived.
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
  /// Describes the operational state of an Orc instance.
  /// </summary>
  public enum OrcStatus {
    /// <summary>
    /// Offline holds 0, so an Orc with no status set reads as offline rather than online.
    /// </summary>
    [pbr::OriginalName("OrcStatusOffline")] Offline = 0,
    [pbr::OriginalName("OrcStatusOnline")] Online = 1,
    [pbr::OriginalName("OrcStatusMaintenance")] Maintenance = 2,
    [pbr::OriginalName("OrcStatusArchived")] Archived = 3,
  }

  #endregion
}

#endregion Designer generated code
