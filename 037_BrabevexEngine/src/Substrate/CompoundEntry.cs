namespace Brabevex.Engine.Substrate;

/// <summary>
/// A multi-word name held as one vocab surface: its display spelling, where it came from, and
/// the vocab surface id its lowercased form was interned under.
/// </summary>
public sealed record CompoundEntry(string Display, CompoundSource Source, uint SurfaceId);
