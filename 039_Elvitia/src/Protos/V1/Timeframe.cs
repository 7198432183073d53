/*
 * Sets the bucket width for aggregating host analytics, from one second up to one year. The
 * numbers grow with the width, so a smaller value means a finer bucket.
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
  /// Time interval used to aggregate host analytics data.
  /// </summary>
  public enum Timeframe {
    /// <summary>
    /// Second is 0, so an unset timeframe reads as the finest bucket.
    /// </summary>
    [pbr::OriginalName("TimeframeSecond")] Second = 0,
    [pbr::OriginalName("TimeframeMinute")] Minute = 1,
    [pbr::OriginalName("TimeframeHour")] Hour = 2,
    [pbr::OriginalName("TimeframeDay")] Day = 3,
    [pbr::OriginalName("TimeframeWeek")] Week = 4,
    [pbr::OriginalName("TimeframeMonth")] Month = 5,
    [pbr::OriginalName("TimeframeYear")] Year = 6,
  }

  #endregion
}

#endregion Designer generated code
