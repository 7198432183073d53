using System.Text.Json;
using Zaltaria.Abstractions.Desktop;
using Zaltaria.Core.Config;

namespace Zaltaria.Host.Orc;

/// <summary>Reads and writes this machine's Orc enrollment (<c>config/node-enrollment.json</c>).</summary>
public sealed class NodeEnrollmentStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly ZaltariaPaths _paths;
    /// <summary>
    /// Serializes LoadOrCreate and Save within this process, so two first callers cannot each
    /// create and write a different NodeId.
    /// </summary>
    private readonly object _gate = new();

    public NodeEnrollmentStore(ZaltariaPaths paths)
    {
        _paths = paths;
    }

    /// <summary>The stored enrollment, or a fresh unpaired one for this machine (saved at once).</summary>
    public NodeEnrollment LoadOrCreate()
    {
        lock (_gate)
        {
            if (File.Exists(_paths.EnrollmentPath))
            {
                // Malformed JSON throws to the caller; a file holding only null falls through and
                // is replaced by a fresh enrollment.
                var stored = JsonSerializer.Deserialize<NodeEnrollment>(File.ReadAllText(_paths.EnrollmentPath), Json);
                if (stored is not null)
                {
                    if (string.IsNullOrWhiteSpace(stored.MachineId))
                    {
                        // This fills in only the returned object; the file keeps the blank value
                        // until the next Save.
                        stored.MachineId = HostMachineIdentity.GetMachineId();
                    }
                    return stored;
                }
            }

            // Each new enrollment gets a new NodeId and no host id or secret, so the heartbeat
            // skips it until it is paired.
            var created = new NodeEnrollment
            {
                NodeId = Guid.NewGuid().ToString("N"),
                DisplayName = HostMachineIdentity.DisplayName,
                MachineId = HostMachineIdentity.GetMachineId(),
                EnrolledAtUtc = DateTimeOffset.UtcNow,
            };
            Write(created);
            return created;
        }
    }

    public void Save(NodeEnrollment enrollment)
    {
        lock (_gate)
        {
            Write(enrollment);
        }
    }

    private void Write(NodeEnrollment enrollment)
    {
        Directory.CreateDirectory(_paths.ConfigDir);
        // Writing a temp file and then renaming it means a reader never sees a half-written
        // enrollment, and a crash leaves only the .tmp file.
        var tmp = _paths.EnrollmentPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(enrollment, Json));
        File.Move(tmp, _paths.EnrollmentPath, overwrite: true);
    }
}
