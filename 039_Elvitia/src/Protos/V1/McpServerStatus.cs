/*
 * Reports the state of a connection to an MCP server, from pending through connected, syncing,
 * error or disabled.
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
  /// Status of an MCP server connection.
  /// </summary>
  public enum McpServerStatus {
    /// <summary>
    /// Pending holds 0, so a server whose status was never set reads as pending, not as failed or
    /// disabled.
    /// </summary>
    [pbr::OriginalName("MCP_STATUS_PENDING")] McpStatusPending = 0,
    [pbr::OriginalName("MCP_STATUS_CONNECTED")] McpStatusConnected = 1,
    [pbr::OriginalName("MCP_STATUS_ERROR")] McpStatusError = 2,
    [pbr::OriginalName("MCP_STATUS_SYNCING")] McpStatusSyncing = 3,
    [pbr::OriginalName("MCP_STATUS_DISABLED")] McpStatusDisabled = 4,
  }

  #endregion
}

#endregion Designer generated code
