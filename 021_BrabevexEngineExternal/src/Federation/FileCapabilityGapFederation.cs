using System.Text.Json;
using Brabevex.Engine.Substrate;

namespace Brabevex.Engine.External.Federation;

/// <summary>The shared-directory federation adapter (RFC 0009): a ledger file many instances reach
/// — a network share, a synced folder — one newline-delimited JSON line per instance, so the merge needs
/// no coordinating server at all. A malformed line is skipped (drift tolerance).</summary>
public sealed class FileCapabilityGapFederation : ICapabilityGapFederation
{
  private readonly string _path;

  /// <summary>Federate over the ledger file at <paramref name="path"/> (one line per instance).</summary>
  public FileCapabilityGapFederation(string path) => _path = path ?? throw new ArgumentNullException(nameof(path));

  /// <inheritdoc />
  public void Publish(string instanceId, IReadOnlyList<CapabilityGapDelta> deltas)
  {
    if (instanceId is null) throw new ArgumentNullException(nameof(instanceId));
    if (deltas is null) throw new ArgumentNullException(nameof(deltas));
    var line = new Line(instanceId, deltas.Select(d => new DeltaDto(d.Kind, d.Hits)).ToArray());
    string? dir = Path.GetDirectoryName(_path);
    // A bare file name has no directory part, and then nothing is created.
    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
    // Append, never rewrite: one serialized line per publish. The file grows with every publish,
    // and a reader works out the current state by keeping the latest line per id.
    File.AppendAllText(_path, JsonSerializer.Serialize(line) + Environment.NewLine);
  }

  /// <inheritdoc />
  public IReadOnlyList<CapabilityGapDelta> Pool()
  {
    if (!File.Exists(_path)) return Array.Empty<CapabilityGapDelta>();
    var latest = new Dictionary<string, DeltaDto[]>(StringComparer.Ordinal);
    foreach (string raw in File.ReadLines(_path))
    {
      if (string.IsNullOrWhiteSpace(raw)) continue;           // a blank line — skip, keep going
      Line? line;
      try { line = JsonSerializer.Deserialize<Line>(raw); }
      catch (JsonException) { continue; }                     // a malformed line — skip, keep going
      // The last line for an id wins, since Publish only appends. An instance that republishes
      // replaces its earlier deltas in the pool rather than adding to them, and a line with null
      // deltas clears that instance's contribution.
      if (line?.Id is not null) latest[line.Id] = line.Deltas ?? Array.Empty<DeltaDto>();
    }
    // Only each instance's latest line reaches the merge, so two publishes from one instance never
    // double its hits.
    return CapabilityGapFederator.Merge(latest.Values.SelectMany(ds =>
      ds.Select(d => new CapabilityGapDelta(d.K, d.H))));
  }

  private sealed record Line(string Id, DeltaDto[] Deltas);
  /// <summary>
  /// These property names are the keys written to and read from the file, so renaming them orphans
  /// lines already on disk.
  /// </summary>
  private sealed record DeltaDto(string K, int H); // compact wire keys — a CapabilityGapDelta spends its weight on the deltas, not the labels
}
