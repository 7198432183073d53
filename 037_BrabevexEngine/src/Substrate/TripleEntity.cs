namespace Brabevex.Engine.Substrate;

using Brabevex.Engine.Tokens;

/// <summary>
/// Single entity on a <see cref="Triple"/> side, carrying the surface
/// string, an optional cluster index, the parse-time entity-identity slot,
/// and the parse-time sense identifier.
/// </summary>
public sealed record TripleEntity(
    string Surface,
    int? ClusterIdx = null,
    EntityId? EntityId = null,
    byte SenseId = 0);
