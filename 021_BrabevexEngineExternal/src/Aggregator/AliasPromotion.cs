/*
 * Pairs a canonical surface with an alias surface that should resolve to it.
 */
namespace Brabevex.Engine.External.Aggregator;

public sealed record AliasPromotion(string Canonical, string Alias);
