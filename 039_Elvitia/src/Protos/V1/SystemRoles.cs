#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Elvitia.Protos.V1 {

  #region Enums
  /// <summary>
  /// Describes the high-level caller/system role model exposed by the public SDK surface.
  /// </summary>
  public enum SystemRoles {
    /// <summary>
    /// HostDevice is zero, so a message that leaves the role unset reads as a host device, not a
    /// user.
    /// </summary>
    [pbr::OriginalName("SystemRolesHostDevice")] HostDevice = 0,
    [pbr::OriginalName("SystemRolesApp")] App = 1,
    [pbr::OriginalName("SystemRolesOrc")] Orc = 2,
    [pbr::OriginalName("SystemRolesUser")] User = 3,
  }

  #endregion
}

#endregion Designer generated code
