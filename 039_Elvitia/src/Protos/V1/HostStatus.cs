#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Elvitia.Protos.V1 {

  #region Enums
  /// <summary>
  /// Public host visibility states.
  /// </summary>
  public enum HostStatus {
    /// <summary>
    /// Status is unknown.
    /// </summary>
    [pbr::OriginalName("Unknown")] Unknown = 0,
    /// <summary>
    /// Host is online and can be discovered.
    /// </summary>
    [pbr::OriginalName("Online")] Online = 1,
    /// <summary>
    /// Host is offline and should not be discovered.
    /// </summary>
    [pbr::OriginalName("Offline")] Offline = 2,
    /// <summary>
    /// Host is temporarily unavailable for maintenance.
    /// </summary>
    [pbr::OriginalName("Maintenance")] Maintenance = 3,
    /// <summary>
    /// Host has been permanently retired from public discovery.
    /// </summary>
    [pbr::OriginalName("Archived")] Archived = 4,
  }

  #endregion
}

#endregion Designer generated code
