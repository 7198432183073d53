#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Elvitia.Protos.V1 {

  #region Enums
  /// <summary>
  /// Lifecycle status of an individual Drive file as the platform moves it through
  /// uploading, processing, or trash flows.
  /// </summary>
  public enum DriveFileStatus {
    /// <summary>
    /// An unset status reads as Active, not Uploading, because zero is the proto3 default, so an
    /// upload in progress has to set Uploading explicitly.
    /// </summary>
    [pbr::OriginalName("DriveFileStatusActive")] Active = 0,
    [pbr::OriginalName("DriveFileStatusArchived")] Archived = 1,
    [pbr::OriginalName("DriveFileStatusUploading")] Uploading = 2,
    [pbr::OriginalName("DriveFileStatusProcessing")] Processing = 3,
    [pbr::OriginalName("DriveFileStatusDegraded")] Degraded = 4,
    [pbr::OriginalName("DriveFileStatusTrashed")] Trashed = 5,
  }

  #endregion
}

#endregion Designer generated code
