using System;
using System.Text.Json.Serialization;

namespace Zaltaria.Abstractions.Desktop;

/// <summary>Persistent Orc node enrollment. Stored under node state so the node reconnects as itself after
/// restart instead of minting a new identity and being left in Pending by the Phase 0 quarantine. Both
/// HostSecret and HostSecretThumbprint are sensitive — per-node, not account-wide; neither is ever logged.
/// OrcHostId/OrcHostSecret are the live transport credential (`host_id`/`host_signature` on HELLO, matching
/// Orc's `Orc__Orc__Auth__Identities__0__*` configuration); NodeId/HostSecret/HostSecretThumbprint are the
/// secondary identity-manifest enrollment record (ZaltariaIdentity), still stored here until that mechanism is
/// needed again — see BrabevexHostId/BrabevexHostSecret for the read-through aliases that prefer the Orc
/// credential.</summary>
public sealed class NodeEnrollment
{
    public string NodeId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string MachineId { get; set; } = "";
    public string AccountId { get; set; } = "";
    public string BoxUserId { get; set; } = "";
    public DateTimeOffset EnrolledAtUtc { get; set; }
    /// <summary>
    /// Loopback default that applies when the stored enrollment carries no endpoint value.
    /// </summary>
    public string OrcEndpoint { get; set; } = "http://127.0.0.1:17381";
    public string OrcHostId { get; set; } = "";
    public string OrcHostSecret { get; set; } = "";
    public string HostSecret { get; set; } = "";
    public string HostSecretThumbprint { get; set; } = "";
    /// <summary>
    /// Defaults to 1 when the stored enrollment has no value for it.
    /// </summary>
    public int ZaltariaProtoVersion { get; set; } = 1;

    /// <summary>
    /// Excluded from serialization because it is derived; persisting it would store a duplicate
    /// that could drift from OrcHostId and NodeId. A whitespace-only OrcHostId counts as unset and
    /// falls back to NodeId.
    /// </summary>
    [JsonIgnore]
    public string BrabevexHostId => !string.IsNullOrWhiteSpace(OrcHostId) ? OrcHostId : NodeId;
    /// <summary>
    /// Same rule for the secret: a blank OrcHostSecret falls back to HostSecret, so an enrollment
    /// without the Orc credential still yields a usable secret.
    /// </summary>
    [JsonIgnore]
    public string BrabevexHostSecret => !string.IsNullOrWhiteSpace(OrcHostSecret) ? OrcHostSecret : HostSecret;
}
