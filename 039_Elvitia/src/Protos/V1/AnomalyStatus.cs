/*
 * Tracks where an anomaly stands in operator review. Open holds 0, so an anomaly with no status
 * set reads as Open, and the other three values record what the review decided.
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
  /// Tracks the operator review state of an anomaly.
  /// </summary>
  public enum AnomalyStatus {
    [pbr::OriginalName("AnomalyStatusOpen")] Open = 0,
    [pbr::OriginalName("AnomalyStatusReviewed")] Reviewed = 1,
    [pbr::OriginalName("AnomalyStatusDismissed")] Dismissed = 2,
    [pbr::OriginalName("AnomalyStatusActionTaken")] ActionTaken = 3,
  }

  #endregion
}

#endregion Designer generated code
