/*
 * Says which kind of extension a marketplace listing places: a skill, a bot tool, a host tool or a
 * plugin. The upper-case OriginalName strings are the schema names used in JSON.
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
  /// Placement type for public marketplace items.
  /// </summary>
  public enum MarketplaceItemType {
    /// <summary>
    /// An unset type reads as Skill.
    /// </summary>
    [pbr::OriginalName("MARKETPLACE_ITEM_TYPE_SKILL")] Skill = 0,
    [pbr::OriginalName("MARKETPLACE_ITEM_TYPE_BOT_TOOL")] BotTool = 1,
    [pbr::OriginalName("MARKETPLACE_ITEM_TYPE_HOST_TOOL")] HostTool = 2,
    [pbr::OriginalName("MARKETPLACE_ITEM_TYPE_PLUGIN")] Plugin = 3,
  }

  #endregion
}

#endregion Designer generated code
