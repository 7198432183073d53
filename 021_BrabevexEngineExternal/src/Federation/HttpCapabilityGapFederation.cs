using System.Net.Http.Json;
using System.Text.Json;
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.External.Federation;

/// <summary>The HTTP federation adapter (RFC 0009): a pooling service many instances POST to and GET from —
/// the shared-directory adapter's network sibling. A thin client; any endpoint answering the same Pool
/// shape pools. Drift tolerant: an unreachable, failing, or malformed pool reads as an empty pool —
/// silently, per the adapter contract — while a failed Publish throws (the next diverge-run re-publishes
/// the local pool, so a lost POST heals).</summary>
public sealed class HttpCapabilityGapFederation : ICapabilityGapFederation
{
  private readonly HttpClient _http;
  private readonly Uri _endpoint;

  /// <summary>Federate over the HTTP pooling service at <paramref name="endpoint"/>, via a caller-provided
  /// client.</summary>
  public HttpCapabilityGapFederation(HttpClient http, Uri endpoint)
  {
    _http = http ?? throw new ArgumentNullException(nameof(http));
    _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
  }

  /// <inheritdoc />
  public void Publish(string instanceId, IReadOnlyList<CapabilityGapDelta> deltas)
  {
    if (instanceId is null) throw new ArgumentNullException(nameof(instanceId));
    if (deltas is null) throw new ArgumentNullException(nameof(deltas));
    var dto = new PublishDto(instanceId, deltas.Select(d => new DeltaDto(d.Kind, d.Hits)).ToArray());
    using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint) { Content = JsonContent.Create(dto) };
    using HttpResponseMessage response = _http.Send(request);
    // A non-success status throws here, unlike Pool, so the caller sees that a publish failed.
    response.EnsureSuccessStatusCode();
  }

  /// <inheritdoc />
  public IReadOnlyList<CapabilityGapDelta> Pool()
  {
    try
    {
      using var request = new HttpRequestMessage(HttpMethod.Get, _endpoint);
      using HttpResponseMessage response = _http.Send(request);
      response.EnsureSuccessStatusCode();
      using Stream stream = response.Content.ReadAsStream();
      DeltaDto[]? pooled = JsonSerializer.Deserialize<DeltaDto[]>(stream);
      // The service returns already-pooled deltas as a flat array, so no per-instance merge
      // happens here. A null JSON body reads as an empty pool.
      return (pooled ?? Array.Empty<DeltaDto>()).Select(d => new CapabilityGapDelta(d.K, d.H)).ToList();
    }
    catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException or InvalidOperationException)
    {
      return Array.Empty<CapabilityGapDelta>(); // contract: an unreachable/failing pool silently returns empty
    }
  }

  /// <summary>
  /// Id and Deltas are the POST body's keys, so they must match what the pooling service expects.
  /// </summary>
  private sealed record PublishDto(string Id, DeltaDto[] Deltas);
  /// <summary>
  /// K and H are the wire keys the service must use. Renaming them makes every pooled entry
  /// deserialize with default values.
  /// </summary>
  private sealed record DeltaDto(string K, int H); // compact wire keys — deltas, not labels
}
