using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Elvitia.Srv.Host.Lead;

/// <summary>
/// How many times a release has been attempted on a node, persisted so a crash
/// does not buy it another round.
/// </summary>
/// <remarks>
/// The lead tries to roll cluster software onto stale nodes on every poll, and a
/// release that faults on a node comes straight back as old, so three strikes per
/// node per release is the cap.
/// </remarks>
public sealed class RolloutAttempts
{
    /// <summary>
    /// Strikes tolerated before a node is left on its current build.
    /// </summary>
    public const int MaxAttempts = 3;

    // 15m, 30m, 1h, 2h …
    public static readonly TimeSpan BaseBackoff = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromHours(4);

    readonly string? _path;
    string? _version;
    long _generation;
    readonly Dictionary<(string Node, string Release), int> _failures = new();
    readonly Dictionary<(string Node, string Release), DateTimeOffset> _lastFailure = new();
    readonly object _lock = new();

    /// <summary>
    /// An in-memory ledger, for tests and for anything without a data root to
    /// write to.
    /// </summary>
    public RolloutAttempts()
    {
    }

    /// <summary>
    /// Loads the ledger from <paramref name="path"/> if one has been written, and
    /// keeps it there afterwards. A missing, unreadable, or truncated file is not
    /// an error: the ledger then starts empty.
    /// </summary>
    public RolloutAttempts(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;

        try
        {
            if (!File.Exists(path))
            {
                return;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(path));
            JsonElement root = document.RootElement;

            // A non-string version loads as null, so the next Observe counts as a first
            // observation.
            _version = root.TryGetProperty("version", out JsonElement version) && version.ValueKind == JsonValueKind.String
                ? version.GetString()
                : null;

            _generation = root.TryGetProperty("generation", out JsonElement generation) ? generation.GetInt64() : 0;

            // Any missing or mistyped field, including one entry's bad timestamp, lands in the
            // catch below and discards the whole file, not just that entry.
            foreach (JsonElement entry in root.GetProperty("entries").EnumerateArray())
            {
                var key = (entry.GetProperty("node").GetString()!, entry.GetProperty("release").GetString()!);
                // A node and release listed twice keep the last count read.
                _failures[key] = entry.GetProperty("failures").GetInt32();

                if (entry.TryGetProperty("last", out JsonElement last) && last.ValueKind == JsonValueKind.String)
                {
                    _lastFailure[key] = DateTimeOffset.Parse(last.GetString()!, CultureInfo.InvariantCulture);
                }
            }
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException
            or InvalidOperationException or FormatException)
        {
            // Loading is all or nothing: a partly read ledger is never kept.
            _failures.Clear();
            _lastFailure.Clear();
            _version = null;
            _generation = 0;
        }
    }

    /// <summary>
    /// Call only while holding _lock, because this reads both dictionaries and the version fields.
    /// Without a path it writes nothing.
    /// </summary>
    void SaveLocked()
    {
        if (_path is null)
        {
            return;
        }

        try
        {
            // The whole document is built in memory first, so a failure while writing it never
            // touches the file on disk.
            using var buffer = new MemoryStream();
            using (var json = new Utf8JsonWriter(buffer))
            {
                json.WriteStartObject();
                // A null version is written as JSON null, which the loader reads back as null.
                json.WriteString("version", _version);
                json.WriteNumber("generation", _generation);
                json.WriteStartArray("entries");
                foreach (var ((node, release), failures) in _failures)
                {
                    json.WriteStartObject();
                    json.WriteString("node", node);
                    json.WriteString("release", release);
                    json.WriteNumber("failures", failures);
                    if (_lastFailure.TryGetValue((node, release), out var last))
                    {
                        json.WriteString("last", last.ToString("O", CultureInfo.InvariantCulture));
                    }

                    json.WriteEndObject();
                }

                json.WriteEndArray();
                json.WriteEndObject();
            }

            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Unique per process *and* per call, so two saves in flight cannot
            // collide on the staging file before the rename picks a winner.
            var temp = $"{_path}.{Environment.ProcessId}.{Guid.NewGuid():n}.tmp";
            // The document is staged, then moved over the ledger, so the path never holds a
            // partially written one.
            File.WriteAllBytes(temp, buffer.ToArray());
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Losing the ledger costs one retry, not correctness.
        }
    }

    /// <summary>
    /// Tells the ledger what the current release is, and whether this is a fresh try.
    /// Returns <c>true</c> when the counts were reset.
    /// </summary>
    /// <remarks>
    /// The counts are reset when the release or the retry generation changes.
    /// </remarks>
    public bool Observe(string version, long retryGeneration)
    {
        lock (_lock)
        {
            // && binds before ||, so a release change counts only once a version is known, while a
            // generation change always counts. For example, a fresh ledger seeing ("1.2", 0) is
            // unchanged but first.
            var changed = (_version is not null && !string.Equals(_version, version, StringComparison.Ordinal)
                          || retryGeneration != _generation);
            var firstObservation = _version is null;
            _version = version;
            _generation = retryGeneration;

            // With no failures there is nothing to reset, so this reports false even for a new
            // release, but the new version and generation are still saved. Repeated identical
            // calls write nothing.
            if (!changed || _failures.Count == 0)
            {
                if (changed || firstObservation)
                {
                    SaveLocked();
                }

                return false;
            }

            // This clears every node and every release, not only the previous release.
            _failures.Clear();
            _lastFailure.Clear();
            SaveLocked();
            return true;
        }
    }

    /// <summary>
    /// Failures recorded for <paramref name="nodeId"/> on <paramref name="version"/>.
    /// </summary>
    public int Failures(string nodeId, string version)
    {
        lock (_lock)
        {
            return _failures.TryGetValue((nodeId, version), out var count) ? count : 0;
        }
    }

    /// <summary>
    /// Records one failed release attempt.
    /// </summary>
    public void RecordFailure(string nodeId, string version) => RecordFailure(nodeId, version, DateTimeOffset.UtcNow);

    /// <summary>
    /// Records one failed release attempt stamped <paramref name="at"/>.
    /// </summary>
    public void RecordFailure(string nodeId, string version, DateTimeOffset at)
    {
        lock (_lock)
        {
            // The lock is reentrant, so calling Failures under it is fine. A missing key counts as
            // 0, so the first failure stores 1.
            _failures[(nodeId, version)] = Failures(nodeId, version) + 1;
            // Each failure moves the time forward, so the backoff window runs from the latest one.
            _lastFailure[(nodeId, version)] = at;
            // Saving on every failure means a crash right after a failed attempt still keeps the
            // strike.
            SaveLocked();
        }
    }

    /// <summary>
    /// Whether the node has used its permitted attempts for this release.
    /// </summary>
    public bool FailedTooOften(string nodeId, string version) => Failures(nodeId, version) >= MaxAttempts;

    /// <summary>
    /// How long to leave a node alone before trying the release again.
    /// </summary>
    /// <remarks>
    /// A failure that is not transient stays not-transient, so retrying it on
    /// every poll is pure churn.
    /// </remarks>
    public static TimeSpan Backoff(int failures)
    {
        // Below MaxAttempts the result is 15m, but InBackoff never consults it there. Failures 3
        // give 15m, 4 give 30m, 5 give 1h, 6 give 2h, and 7 or more give the 4h cap.
        var doublings = Math.Max(0, failures - MaxAttempts);
        // The exponent is capped at 10, so this double is at most 1024 × 15m in ticks, and
        // comparing before the cast keeps it within long range.
        var minutes = BaseBackoff.Ticks * Math.Pow(2, Math.Min(doublings, 10));
        return minutes >= MaxBackoff.Ticks ? MaxBackoff : TimeSpan.FromTicks((long)minutes);
    }

    /// <summary>
    /// Whether the node is inside its backoff window for this release.
    /// </summary>
    public bool InBackoff(string nodeId, string version, DateTimeOffset now)
    {
        lock (_lock)
        {
            var failures = Failures(nodeId, version);
            // A count at the cap with no stored time, such as an entry loaded without "last", is
            // never in backoff.
            if (failures < MaxAttempts || !_lastFailure.TryGetValue((nodeId, version), out var last))
            {
                return false;
            }

            return now < last + Backoff(failures);
        }
    }
}
