namespace Brabevex.Engine.Substrate;

/// <summary>Provenance carried by one durable edge.</summary>
/// <remarks>
/// <see cref="Kind"/> grades the source; <see cref="Url"/> names the original page, empty
/// when none is recorded; <see cref="FetchedAt"/> is the ingest stamp, zero when no clock
/// was carried.
/// </remarks>
public sealed record Source(SourceKind Kind, string Url, ulong FetchedAt)
{
    /// <summary>The curated store's mark.</summary>
    public static Source Curated() => new(SourceKind.Curated, string.Empty, 0);

    /// <summary>Lessons a user delivered or submitted.</summary>
    public static Source UserSupplied(ulong fetchedAt = 0) => new(SourceKind.UserSupplied, string.Empty, fetchedAt);
}
