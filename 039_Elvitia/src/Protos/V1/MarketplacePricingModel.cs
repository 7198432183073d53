/*
 * Names how a marketplace item is sold: free, once, or by subscription. The schema names are the
 * upper-case OriginalName strings.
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
  /// Commercial model for a public marketplace item.
  /// </summary>
  public enum MarketplacePricingModel {
    /// <summary>
    /// Free is 0, so an item with no pricing model set reads as free.
    /// </summary>
    [pbr::OriginalName("MARKETPLACE_PRICING_FREE")] MarketplacePricingFree = 0,
    [pbr::OriginalName("MARKETPLACE_PRICING_ONE_TIME")] MarketplacePricingOneTime = 1,
    [pbr::OriginalName("MARKETPLACE_PRICING_SUBSCRIPTION")] MarketplacePricingSubscription = 2,
  }

  #endregion
}

#endregion Designer generated code
