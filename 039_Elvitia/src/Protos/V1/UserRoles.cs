#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Elvitia.Protos.V1 {

  #region Enums
  /// <summary>
  /// Role assigned to a user within an organization. Determines what actions the user can perform and what data they can see on the stats dashboard.
  /// </summary>
  public enum UserRoles {
    /// <summary>
    /// Read access only — can view stats and logs but cannot modify host settings.
    /// </summary>
    [pbr::OriginalName("UserRolesReader")] Reader = 0,
    /// <summary>
    /// Can start/stop hosts and manage settings.
    /// </summary>
    [pbr::OriginalName("UserRolesManager")] Manager = 1,
    /// <summary>
    /// Full control over the organization — can manage users, billing, and all settings.
    /// </summary>
    [pbr::OriginalName("UserRolesOwner")] Owner = 2,
    /// <summary>
    /// Platform administrator with access to admin-only endpoints.
    /// </summary>
    [pbr::OriginalName("UserRolesAdmin")] Admin = 3,
  }

  #endregion
}

#endregion Designer generated code
