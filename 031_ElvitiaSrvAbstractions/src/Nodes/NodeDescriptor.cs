/*
 * Holds an immutable snapshot of one cluster node: its identity, endpoint, role, health, capacity,
 * load, config and software versions, join and last-seen times, and stale site releases. Instances
 * come from an object initializer that must set Id, Name and Endpoint. Every other member falls
 * back to its field default. Later changes go through with-expressions, which build a new record
 * from the existing fields.
 */
namespace Elvitia.Srv.Abstractions.Nodes;

public sealed record NodeDescriptor
{
    /// <summary>
    /// The null! initializers only silence nullable warnings. The required init properties ensure a
    /// real value is assigned during object initialization.
    /// </summary>
    private readonly string _id = null!;
    private readonly int _runtimeId;
    private readonly string _name = null!;
    private readonly Uri _endpoint = null!;
    private readonly NodeRole _role = NodeRole.Node;
    private readonly NodeHealth _health;
    private readonly NodeCapacity _capacity = NodeCapacity.Unknown;
    private readonly NodeLoad _load = NodeLoad.Idle;
    private readonly long _configVersion;
    private readonly string? _version;
    private readonly string? _ddbVersion;
    private readonly string? _platform;
    private readonly DateTimeOffset _joinedUtc;
    private readonly DateTimeOffset _lastSeenUtc;
    /// <summary>
    /// Defaults to an empty array, so readers can enumerate StaleSites without a null check when no
    /// initializer sets it.
    /// </summary>
    private readonly IReadOnlyList<StaleSiteRelease> _staleSites = Array.Empty<StaleSiteRelease>();

    public required string Id { get => _id; init => _id = value; }
    public int RuntimeId { get => _runtimeId; init => _runtimeId = value; }
    public required string Name { get => _name; init => _name = value; }
    public required Uri Endpoint { get => _endpoint; init => _endpoint = value; }
    public NodeRole Role { get => _role; init => _role = value; }
    public NodeHealth Health { get => _health; init => _health = value; }
    public NodeCapacity Capacity { get => _capacity; init => _capacity = value; }
    public NodeLoad Load { get => _load; init => _load = value; }
    public long ConfigVersion { get => _configVersion; init => _configVersion = value; }
    public string? Version { get => _version; init => _version = value; }
    public string? DdbVersion { get => _ddbVersion; init => _ddbVersion = value; }
    public string? Platform { get => _platform; init => _platform = value; }
    public DateTimeOffset JoinedUtc { get => _joinedUtc; init => _joinedUtc = value; }
    public DateTimeOffset LastSeenUtc { get => _lastSeenUtc; init => _lastSeenUtc = value; }
    public IReadOnlyList<StaleSiteRelease> StaleSites { get => _staleSites; init => _staleSites = value; }
}
