#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Elvitia.Protos.V1 {

  #region Enums
  /// <summary>
  /// Describes the broad purpose of one DAPP definition and whether it is intended to be executed directly.
  /// </summary>
  public enum DappTypes {
    /// <summary>
    /// A normal executable DAPP.
    /// </summary>
    [pbr::OriginalName("DappConsumer")] DappConsumer = 0,
    /// <summary>
    /// A reusable helper or utility DAPP definition that may be registered but is not itself a normal runnable consumer target.
    /// </summary>
    [pbr::OriginalName("DappTool")] DappTool = 1,
  }

  #endregion
}

#endregion Designer generated code
