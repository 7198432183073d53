using System.Collections.Concurrent;
using System.Text.Json;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Json;

namespace Elvitia.Srv.Host.Lead;

/// <summary>
/// Durable node-enrollment ledger: nodes register with the control plane, and the admin
/// approves them before their site placements appear. Storage is a single JSON file under
/// the state directory — these are registrations, not content metadata.
///
/// The ledger also tracks which enrollments have already been forwarded to a home
/// control plane.
/// </summary>
public sealed class EnrollmentBook
{
    /// <summary>File name of a pending enrollment notice dropped by a peer host at local registration.</summary>
    public const string NoticeFileName = "enrollment.json";

    private readonly string _path;
    private readonly ConcurrentDictionary<string, NodeEnrollment> _items =
        new(StringComparer.Ordinal);
    /// <summary>Enrollments that already reached their home control plane.</summary>
    private readonly ConcurrentDictionary<string, byte> _forwarded =
        new(StringComparer.Ordinal);
    private readonly object _persistLock = new();

    public EnrollmentBook(SrvOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _path = Path.Combine(options.StateDirectory, "enrollments.json");
        Load();
    }

    public IReadOnlyList<NodeEnrollment> List() => _items.Values.ToArray();

    /// <summary>Enrollments this control plane has not yet submitted home.</summary>
    public IReadOnlyList<NodeEnrollment> Unforwarded()
    {
        // Forwarded marks live only in memory and are never written to the file, so after a
        // restart every loaded enrollment is listed as unforwarded again.
        var result = new List<NodeEnrollment>();
        foreach (var item in _items.Values)
        {
            if (!_forwarded.ContainsKey(item.Id)) result.Add(item);
        }
        return result;
    }

    /// <summary>Record that a home control plane has accepted this enrollment.</summary>
    public void MarkForwarded(string enrollmentId)
    {
        // Blank ids are ignored. Marking twice is harmless, and the id need not exist in the
        // ledger.
        if (!string.IsNullOrWhiteSpace(enrollmentId)) _forwarded[enrollmentId] = 0;
    }

    public NodeEnrollment? Find(string enrollmentId)
        => _items.TryGetValue(enrollmentId, out var existing) ? existing : null;

    public NodeEnrollment Enroll(NodeEnrollRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A supplied id is trimmed, and ids compare ordinally, so case matters. A blank id gets a
        // fresh 32-hex-digit GUID.
        var id = string.IsNullOrWhiteSpace(request.EnrollmentId)
            ? Guid.NewGuid().ToString("n")
            : request.EnrollmentId.Trim();
        var enrollment = new NodeEnrollment
        {
            Id = id,
            Name = request.Name,
            Endpoint = request.Endpoint,
            Status = NodeEnrollmentStatus.Pending,
            CreatedUtc = DateTimeOffset.UtcNow
        };
        // Re-enrolling an existing id updates only Name and Endpoint and keeps Status and
        // CreatedUtc, so a re-registration never resets an approval.
        _items.AddOrUpdate(
            id,
            enrollment,
            (_, existing) => existing with { Name = request.Name, Endpoint = request.Endpoint });
        Persist();
        // Returns the stored record, so a re-enrollment reports its existing status.
        return _items[id];
    }

    private void Load()
    {
        // A missing or corrupt file leaves the ledger empty. The next Persist then replaces that
        // file with only the entries added since.
        try
        {
            if (!File.Exists(_path)) return;
            var loaded = JsonSerializer.Deserialize(
                File.ReadAllText(_path),
                SrvJsonContext.Default.IReadOnlyListNodeEnrollment);
            if (loaded is null) return;
            foreach (var enrollment in loaded)
            {
                // When the file holds duplicate ids, the later entry wins.
                _items[enrollment.Id] = enrollment;
            }
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            // A corrupt or missing ledger is recoverable: admins re-submit enrollments.
        }
    }

    private void Persist()
    {
        // The lock serialises writers, which all share the one .tmp path.
        lock (_persistLock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // Writing to a temp file and then moving it means a failed write leaves the
                // previous ledger file intact.
                var temp = _path + ".tmp";
                File.WriteAllText(
                    temp,
                    JsonSerializer.Serialize(List(), SrvJsonContext.Default.IReadOnlyListNodeEnrollment));
                File.Move(temp, _path, overwrite: true);
            }
            catch (IOException)
            {
                // Losing the ledger is recoverable.
            }
        }
    }
}
