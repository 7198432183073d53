/*
 * Lists the categories an AI model can be tagged with. Each member's number is its wire value and
 * its OriginalName is its schema and JSON name, so renumbering changes stored or exchanged values.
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
  /// Describes the purpose and category of an AI model for filtering and feature gating.
  /// </summary>
  public enum AIModelTypes {
    /// <summary>
    /// TextGeneration holds 0, so a model whose type was never set reads as TextGeneration.
    /// </summary>
    [pbr::OriginalName("TextGeneration")] TextGeneration = 0,
    [pbr::OriginalName("ImageGeneration")] ImageGeneration = 1,
    [pbr::OriginalName("AudioGeneration")] AudioGeneration = 2,
    [pbr::OriginalName("VideoGeneration")] VideoGeneration = 3,
    [pbr::OriginalName("SpeechToText")] SpeechToText = 4,
    [pbr::OriginalName("TextToSpeech")] TextToSpeech = 5,
    [pbr::OriginalName("CodeGeneration")] CodeGeneration = 6,
  }

  #endregion
}

#endregion Designer generated code
