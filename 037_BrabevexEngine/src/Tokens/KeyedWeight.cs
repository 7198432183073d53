using System.Buffers.Binary;
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Tokens;

/// <summary>
/// One (surfaceId, weight) pair of a keyed (sparse) vector.
/// </summary>
public readonly record struct KeyedWeight(uint SurfaceId, float Weight);
