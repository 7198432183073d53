/*
 * Byte-backed subscription tiers numbered zero to two; Free is the default.
 */
namespace Brabevex.Engine.Reason;

public enum SubscriptionTier : byte
{
    Free = 0,
    Pro = 1,
    Team = 2,
}
