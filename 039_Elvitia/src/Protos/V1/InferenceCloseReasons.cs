#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Elvitia.Protos.V1 {

  #region Enums
  /// <summary>
  /// Describes the lifecycle outcome for one inference session that an orchestrator can correlate from the explicit close event and supporting diagnostics.
  /// </summary>
  public enum InferenceCloseReasons {
    /// <summary>
    /// The inference session timed out before the normal completion path finished cleanly.
    /// </summary>
    [pbr::OriginalName("CloseTimeout")] CloseTimeout = 0,
    /// <summary>
    /// The host closed or was shutting down before the inference session could complete.
    /// </summary>
    [pbr::OriginalName("CloseHostClosing")] CloseHostClosing = 1,
    /// <summary>
    /// The inference execution ended with an error while Peer still had an active response stream to close safely.
    /// </summary>
    [pbr::OriginalName("CloseError")] CloseError = 2,
    /// <summary>
    /// The client closed the inference session through the normal request/response flow.
    /// </summary>
    [pbr::OriginalName("CloseRequestedByClient")] CloseRequestedByClient = 3,
  }

  #endregion
}

#endregion Designer generated code
