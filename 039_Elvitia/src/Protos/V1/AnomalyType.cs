#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Elvitia.Protos.V1 {

  #region Enums
  /// <summary>
  /// Describes the type of abuse or fraud pattern detected and persisted from one telemetry snapshot.
  /// </summary>
  public enum AnomalyType {
    /// <summary>
    /// Receipt counts vanished without the normal inference volume.
    /// </summary>
    [pbr::OriginalName("ReceiptReplay")] ReceiptReplay = 0,
    /// <summary>
    /// Reported token totals exceeded the published ceiling by more than the allowed threshold.
    /// </summary>
    [pbr::OriginalName("InflatedTokens")] InflatedTokens = 1,
    /// <summary>
    /// Receipt accumulation or AI request volume exceeded an hourly rate threshold.
    /// </summary>
    [pbr::OriginalName("ReceiptVolumeSpike")] ReceiptVolumeSpike = 2,
    /// <summary>
    /// Estimated uptime was high while successful work and tokens were absent or far below the expected floor.
    /// </summary>
    [pbr::OriginalName("ZeroWorkUptime")] ZeroWorkUptime = 3,
    /// <summary>
    /// Net credit flow inside the sibling cluster exceeded the allowed share with negligible external work.
    /// </summary>
    [pbr::OriginalName("CircularCreditFlow")] CircularCreditFlow = 4,
  }

  #endregion
}

#endregion Designer generated code
