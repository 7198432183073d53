namespace Brabevex.Engine.Substrate.Bridge;

/// <summary>Where a bridge row came from: hand-authored or mined.</summary>
public enum BridgeSourceKind : byte
{
    /// <summary>
    /// Byte values persist with rows, so keep existing numbers stable.
    /// </summary>
    Curated = 0,
    Mined = 1,
}
