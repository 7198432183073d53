/*
 * Tags each streamed inference chunk with its kind, so a reader can route text, reasoning, tool
 * traffic and media separately. The values are wire numbers, and reordering them changes how
 * existing streams decode.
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
  /// Describes the kind of streamed inference response payload being emitted.
  /// </summary>
  public enum InferenceResponseTypes {
    /// <summary>
    /// Error holds 0, so a chunk whose type was never set reads as an error rather than as text.
    /// </summary>
    [pbr::OriginalName("InferenceResponseTypesError")] Error = 0,
    [pbr::OriginalName("InferenceResponseTypesThinking")] Thinking = 1,
    [pbr::OriginalName("InferenceResponseTypesTooling")] Tooling = 2,
    [pbr::OriginalName("InferenceResponseTypesToolContent")] ToolContent = 3,
    [pbr::OriginalName("InferenceResponseTypesText")] Text = 4,
    [pbr::OriginalName("InferenceResponseTypesImage")] Image = 5,
    [pbr::OriginalName("InferenceResponseTypesAudio")] Audio = 6,
    [pbr::OriginalName("InferenceResponseTypesVideo")] Video = 7,
  }

  #endregion
}

#endregion Designer generated code
