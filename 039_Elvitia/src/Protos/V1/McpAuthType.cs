/*
 * Chooses how calls to an MCP server authenticate: with no credentials, with a bearer token, or
 * with an API key.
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
  /// Auth type for an MCP server.
  /// </summary>
  public enum McpAuthType {
    /// <summary>
    /// 0 is the default, so an unset auth type means no authentication.
    /// </summary>
    [pbr::OriginalName("MCP_AUTH_NONE")] McpAuthNone = 0,
    [pbr::OriginalName("MCP_AUTH_BEARER")] McpAuthBearer = 1,
    [pbr::OriginalName("MCP_AUTH_API_KEY")] McpAuthApiKey = 2,
  }

  #endregion
}

#endregion Designer generated code
