namespace Brabevex.Engine.Tokens;

/// <summary>
/// Token identity packed into an opaque <c>uint</c>: the low 24 bits are the
/// vocab surface id (0 = unknown token), and the high 8 bits are a compound
/// sense id (0 = no sense assigned yet). The 24-bit surface space is the
/// effective vocabulary limit.
/// </summary>
public readonly record struct TokenId(uint Raw) : IComparable<TokenId>
{
    private const uint SurfaceMask = 0x00FF_FFFF;
    private const int SenseShift = 24;

    public const uint MaxSurface = SurfaceMask;
    public const byte MaxSense = 0xFF;

    /// <summary>Construct a token from its surface and sense parts.</summary>
    public static TokenId From(uint surfaceId, byte senseId = 0)
    {
        // Out-of-range surfaces throw rather than being masked. Silently truncating them would
        // alias another word's id.
        if (surfaceId > SurfaceMask)
            throw new ArgumentOutOfRangeException(nameof(surfaceId), surfaceId, $"Surface id must be <= {SurfaceMask}");

        // Example: surface 5 with sense 2 packs to 0x02000005. The sense is masked off for
        // dictionary lookup by WithoutSense.
        return new TokenId(((uint)senseId << SenseShift) | (surfaceId & SurfaceMask));
    }

    /// <summary>Surface part — the low 24 bits.</summary>
    public uint SurfaceId => Raw & SurfaceMask;

    /// <summary>Sense part — the high 8 bits.</summary>
    public byte SenseId => (byte)(Raw >> SenseShift);

    /// <summary>The zero token is the unknown/abstract token.</summary>
    public static TokenId None => default;

    /// <summary>Strip the sense byte, keeping only the surface id (useful for dictionary lookup).</summary>
    public TokenId WithoutSense() => new(Raw & SurfaceMask);

    /// <summary>Return a new token with the same surface but a different sense.</summary>
    public TokenId WithSense(byte senseId) => From(SurfaceId, senseId);

    /// <summary>
    /// Ordering is by Raw, which puts the sense in the high byte. All sense-0 tokens therefore sort
    /// before any sensed token, whatever their surface ids.
    /// </summary>
    public int CompareTo(TokenId other) => Raw.CompareTo(other.Raw);

    /// <summary>
    /// Sense 0 prints as "#5" and sense 2 as "#5/s2".
    /// </summary>
    public override string ToString() => SenseId == 0 ? $"#{SurfaceId}" : $"#{SurfaceId}/s{SenseId}";
}
