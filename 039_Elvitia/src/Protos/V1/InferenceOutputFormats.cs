/*
 * Names how an inference response payload is to be rendered, from plain text through structured
 * and markup formats. The numbers are wire values, so a new format goes at the end rather than in
 * between.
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
  /// Describes how an inference response payload should be rendered.
  /// </summary>
  public enum InferenceOutputFormats {
    /// <summary>
    /// PlainText is 0, so an unset format reads as plain text.
    /// </summary>
    [pbr::OriginalName("InferenceOutputFormatsPlainText")] PlainText = 0,
    [pbr::OriginalName("InferenceOutputFormatsJson")] Json = 1,
    [pbr::OriginalName("InferenceOutputFormatsMarkdown")] Markdown = 2,
    [pbr::OriginalName("InferenceOutputFormatsBase64")] Base64 = 3,
    [pbr::OriginalName("InferenceOutputFormatsHtml")] Html = 4,
    [pbr::OriginalName("InferenceOutputFormatsXml")] Xml = 5,
  }

  #endregion
}

#endregion Designer generated code
