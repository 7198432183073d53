namespace Elvitia.Mail.Host;

/// <summary>One item of the aggregate feed, on the wire.</summary>
public sealed record DeltaItemDto
{
    public required string Resource { get; init; }
    public required string ResourceId { get; init; }
    public required string Op { get; init; }
    /// <summary>
    /// Not required, so an item without it reads as 0.
    /// </summary>
    public long Seq { get; init; }
}

/// <summary>What <c>DmailEndpoints.Delta</c> returns.</summary>
public sealed record DeltaResponse
{
    public required IReadOnlyList<DeltaItemDto> Items { get; init; }
    /// <summary>
    /// Not required; it is 0 when unset.
    /// </summary>
    public long NextCursor { get; init; }
}
