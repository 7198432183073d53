/*
 * Declares two protobuf enums for marketplace items, one for the item's kind and one for its
 * pricing model; OriginalName keeps each value's schema name for reflection and JSON.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Elvitia.Protos.V1 {

#region Messages
/// <summary>
/// Item type in the marketplace.
/// </summary>
public enum MarketplaceItemType {
  /// <summary>
  /// Zero is the proto3 default, so an unset item type reads as Skill.
  /// </summary>
  [pbr::OriginalName("MARKETPLACE_ITEM_TYPE_SKILL")] Skill = 0,
  [pbr::OriginalName("MARKETPLACE_ITEM_TYPE_BOT_TOOL")] BotTool = 1,
  [pbr::OriginalName("MARKETPLACE_ITEM_TYPE_HOST_TOOL")] HostTool = 2,
  [pbr::OriginalName("MARKETPLACE_ITEM_TYPE_PLUGIN")] Plugin = 3,
}

/// <summary>
/// Pricing model for a marketplace item.
/// </summary>
public enum MarketplacePricingModel {
  /// <summary>
  /// Likewise, an unset pricing model reads as free.
  /// </summary>
  [pbr::OriginalName("MARKETPLACE_PRICING_FREE")] MarketplacePricingFree = 0,
  [pbr::OriginalName("MARKETPLACE_PRICING_ONE_TIME")] MarketplacePricingOneTime = 1,
  [pbr::OriginalName("MARKETPLACE_PRICING_SUBSCRIPTION")] MarketplacePricingSubscription = 2,
}

#endregion

}

#endregion Designer generated code
