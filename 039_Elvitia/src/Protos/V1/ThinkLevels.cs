/*
 * Ranks how much reasoning an inference request is shaped for, rising from Basic to Skilled, so
 * numeric comparison follows that progression.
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
  /// Approximate thinking-model progression used by Peer's inference request shaping.
  /// </summary>
  public enum ThinkLevels {
    /// <summary>
    /// Basic is 0 and is what an unset level reads as.
    /// </summary>
    [pbr::OriginalName("ThinkLevelsBasic")] Basic = 0,
    [pbr::OriginalName("ThinkLevelsBasicWithTools")] BasicWithTools = 1,
    [pbr::OriginalName("ThinkLevelsSkilled")] Skilled = 2,
  }

  #endregion
}

#endregion Designer generated code
