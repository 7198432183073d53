/*
 * Names the host-tool groups that a session client can authorize in bulk instead of listing tool
 * names. Each number is the wire value sent in requests. Each OriginalName keeps the
 * InferenceToolGroups prefix used in the schema and in JSON text, while the C# member drops it.
 * The groups are separate labels, and nothing here ranks them or makes one imply another.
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
  /// Describes named host-tool groups that session clients can authorize without sending explicit host-canonical tool names.
  /// </summary>
  public enum InferenceToolGroups {
    /// <summary>
    /// InformationTools holds 0, so an unset group field reads as InformationTools, not as no
    /// group.
    /// </summary>
    [pbr::OriginalName("InferenceToolGroupsInformationTools")] InformationTools = 0,
    [pbr::OriginalName("InferenceToolGroupsFileTools")] FileTools = 1,
    [pbr::OriginalName("InferenceToolGroupsMathTools")] MathTools = 2,
    [pbr::OriginalName("InferenceToolGroupsCommunicationTools")] CommunicationTools = 3,
    [pbr::OriginalName("InferenceToolGroupsCodingTools")] CodingTools = 4,
    [pbr::OriginalName("InferenceToolGroupsMediaTools")] MediaTools = 5,
    [pbr::OriginalName("InferenceToolGroupsIntegrationTools")] IntegrationTools = 6,
    [pbr::OriginalName("InferenceToolGroupsSocialTools")] SocialTools = 7,
    [pbr::OriginalName("InferenceToolGroupsShellTools")] ShellTools = 8,
    [pbr::OriginalName("InferenceToolGroupsScreenTools")] ScreenTools = 9,
    [pbr::OriginalName("InferenceToolGroupsInputTools")] InputTools = 10,
    [pbr::OriginalName("InferenceToolGroupsClipboardTools")] ClipboardTools = 11,
    [pbr::OriginalName("InferenceToolGroupsBrowserTools")] BrowserTools = 12,
    [pbr::OriginalName("InferenceToolGroupsWindowTools")] WindowTools = 13,
    [pbr::OriginalName("InferenceToolGroupsSystemTools")] SystemTools = 14,
    /// <summary>
    /// The last value is 15, so a new group takes 16 and existing numbers keep their meaning.
    /// </summary>
    [pbr::OriginalName("InferenceToolGroupsGitTools")] GitTools = 15,
  }

  #endregion
}

#endregion Designer generated code
