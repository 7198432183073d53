using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Brabevex.Shared.Dto;

/// <summary>
/// One primer as the client's store list sees it — catalog METADATA only. Every field is
/// static catalog data, never device memory, never a subscriber's content (invariant 8).
/// Entitlement is NOT a field here: the backend already trims <c>id</c> away when the caller
/// is not entitled, so an entry's presence IS its entitlement.
/// </summary>
/// <param name="Id">The stable primer id; the subscriber asks to install THIS. Absent when not entitled.</param>
/// <param name="Title">Human-readable primer name.</param>
/// <param name="Category">The primer's category.</param>
/// <param name="Author">The primer's author.</param>
/// <param name="PriceCents">Price in cents; 0 for a free primer.</param>
/// <param name="EstimatedMinutes">Estimated install time in minutes.</param>
/// <param name="EstimatedSizeMb">Estimated install size in megabytes.</param>
public sealed record PrimerListing(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("author")] string Author,
    [property: JsonPropertyName("price_cents")] int PriceCents,
    [property: JsonPropertyName("estimated_minutes")] int EstimatedMinutes,
    [property: JsonPropertyName("estimated_size_mb")] int EstimatedSizeMb);

/// <summary>
/// <c>GET /v1/primers</c> response — the catalog this consumer may READ, named and
/// described, still never installable without its own licence
/// (see <see cref="PrimerListing"/> and <c>CatalogMeta</c>).
/// </summary>
/// <param name="Primers">Every primer the signed-in caller may read; never empty-with-null.</param>
public sealed record PrimerListResponse(
    [property: JsonPropertyName("primers")] IReadOnlyList<PrimerListing> Primers);
