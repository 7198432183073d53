/*
 * Ranks an anomaly's severity from Low to High. The numbers rise with severity, so numeric
 * ordering comparisons follow it.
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
  /// Describes how severe the anomaly is for operator triage.
  /// </summary>
  public enum AnomalySeverity {
    /// <summary>
    /// An unset severity reads as Low, since 0 is the default.
    /// </summary>
    [pbr::OriginalName("AnomalySeverityLow")] Low = 0,
    [pbr::OriginalName("AnomalySeverityMedium")] Medium = 1,
    [pbr::OriginalName("AnomalySeverityHigh")] High = 2,
  }

  #endregion
}

#endregion Designer generated code
