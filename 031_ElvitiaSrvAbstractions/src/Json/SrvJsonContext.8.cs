using System.Text.Json.Serialization;
using Elvitia.Srv.Abstractions.Admin;
using Elvitia.Srv.Abstractions.Analytics;
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Deployment;
using Elvitia.Srv.Abstractions.Gateway;
using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Abstractions.Sites;

namespace Elvitia.Srv.Abstractions.Json;

/// <summary>
/// Source-generated serializer context for the wire types. Lets the AOT
/// publish reflection-trim any of our JSON payloads: clients serialize
/// their own copies of these records and we want byte-identical wire
/// shape on every (de)serialize. New types that travel over JSON get
/// added here.
/// </summary>
[JsonSourceGenerationOptions(
    // Match the hand-rolled `Json.Wire` policy: camelCase property names,
    // omit nulls, enums as their string names (not numeric), and include
    // public fields on the wire-response records (AnalyticsResponse +
    // ClusterUpdateStatus) which expose values as fields rather than
    // properties by deliberate design.
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    IncludeFields = true,
    UseStringEnumConverter = true)]

// Config / sites storage records -- the self-hosted clusters' on-disk
// snapshot is deserialized via SrvJsonContext.Default.ConfigSnapshot,
// so these have to be present or JsonTypeInfo throws under AOT.
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Sites.Site))]
[JsonSerializable(typeof(IReadOnlyList<Elvitia.Srv.Abstractions.Sites.Site>))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Sites.SiteBinding))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Sites.SitePolicy))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Sites.SiteWorkload))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Sites.StaticWorkload))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Sites.ProxyWorkload))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Sites.ManagedAppWorkload))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Sites.AlnoVioWorkload))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Sites.ElvitiaMailWorkload))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Sites.MailDomainBinding))]
[JsonSerializable(typeof(IReadOnlyList<Elvitia.Srv.Abstractions.Sites.MailDomainBinding>))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Config.ConfigSnapshot))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Config.ClusterSettings))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Config.HostSetup))]
[JsonSerializable(typeof(IReadOnlyList<Elvitia.Srv.Abstractions.Config.HostSetup>))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Config.NodeLan))]
[JsonSerializable(typeof(IReadOnlyList<Elvitia.Srv.Abstractions.Config.NodeLan>))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Api.AlnoVioOrigin))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Api.ClusterSetup))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Config.CertificateDescriptor))]
[JsonSerializable(typeof(IReadOnlyList<Elvitia.Srv.Abstractions.Config.CertificateDescriptor>))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Config.CertificateRevocationRecord))]
[JsonSerializable(typeof(IReadOnlyList<Elvitia.Srv.Abstractions.Config.CertificateRevocationRecord>))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Api.RevokeCertificateBody))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Api.RevokeCertificateResponse))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Config.AcmeHttpChallenge))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Nodes.NodeDescriptor))]
[JsonSerializable(typeof(IReadOnlyList<Elvitia.Srv.Abstractions.Nodes.NodeDescriptor>))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Nodes.NodeCapacity))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Nodes.NodeLoad))]

// Control wire (every node->control call).
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Control.NodeJoinRequest))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Control.NodeJoinResponse))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Control.NodeEnrollRequest))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Control.NodeEnrollResponse))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Control.NodeEnrollment))]
[JsonSerializable(typeof(IReadOnlyList<Elvitia.Srv.Abstractions.Control.NodeEnrollment>))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Control.NodeEnrollmentNotice))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Control.NodeHeartbeat))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Control.NodeHeartbeatResponse))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Control.AvailableUpdate))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Control.NodeCommand))]
[JsonSerializable(typeof(IReadOnlyList<Elvitia.Srv.Abstractions.Control.NodeCommand>))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Control.NodeRosterResponse))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Control.NodeReportReceipt))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Control.ClusterDebug))]
[JsonSerializable(typeof(SiteRuntimeStatus))]
[JsonSerializable(typeof(IReadOnlyList<SiteRuntimeStatus>))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Control.AnalyticsBatch))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Analytics.RequestEvent))]
[JsonSerializable(typeof(IReadOnlyList<Elvitia.Srv.Abstractions.Analytics.RequestEvent>))]

// Management REST wire.
[JsonSerializable(typeof(ProblemPayload))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Api.ServerInfo))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Admin.AdminUser))]
[JsonSerializable(typeof(IReadOnlyList<Elvitia.Srv.Abstractions.Admin.AdminUser>))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Admin.Role))]
[JsonSerializable(typeof(IReadOnlyList<Elvitia.Srv.Abstractions.Admin.Role>))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Admin.RoleAssignment))]
[JsonSerializable(typeof(IReadOnlyList<Elvitia.Srv.Abstractions.Admin.RoleAssignment>))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Admin.ApiToken))]
[JsonSerializable(typeof(IReadOnlyList<Elvitia.Srv.Abstractions.Admin.ApiToken>))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Admin.Principal))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Admin.AccountSummary))]
[JsonSerializable(typeof(IReadOnlyList<Elvitia.Srv.Abstractions.Admin.AccountSummary>))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Admin.ManagedDomain))]
[JsonSerializable(typeof(IReadOnlyList<Elvitia.Srv.Abstractions.Admin.ManagedDomain>))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Admin.DnsRecord))]
[JsonSerializable(typeof(IReadOnlyList<Elvitia.Srv.Abstractions.Admin.DnsRecord>))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Admin.DeploymentBundle))]
[JsonSerializable(typeof(IReadOnlyList<Elvitia.Srv.Abstractions.Admin.DeploymentBundle>))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Admin.AuditEntry))]
[JsonSerializable(typeof(IReadOnlyList<Elvitia.Srv.Abstractions.Admin.AuditEntry>))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Admin.LogEntry))]
[JsonSerializable(typeof(IReadOnlyList<Elvitia.Srv.Abstractions.Admin.LogEntry>))]
// Node->control log forwarding.
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Admin.SiteLogIngestRequest))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Admin.SiteLogLine))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Admin.LogIngestAck))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Analytics.AnalyticsRollup))]
[JsonSerializable(typeof(IReadOnlyList<Elvitia.Srv.Abstractions.Analytics.AnalyticsRollup>))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Analytics.LiveStats))]

// Request bodies the App/CLI POST as JSON.
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Api.SiteWriteRequest))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Api.CreateTokenRequest))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Api.TokenCreatedResponse))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Api.AnalyticsResponse))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Api.ClearLogsResponse))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Api.ClusterUpdateStatus))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Api.JoinTokenResponse))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Api.RolloutRetryResponse))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Api.AttachDomainRequest))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Api.PointAtRequest))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Api.MailDnsRequest))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Api.MailPtrRequest))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Api.PinSiteRequest))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Api.IssueCertificateRequest))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Api.ProviderStatus))]
[JsonSerializable(typeof(IReadOnlyList<Elvitia.Srv.Abstractions.Api.ProviderStatus>))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Api.ProviderCredentialsResponse))]
[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Admin.DomainAvailability))]
[JsonSerializable(typeof(IReadOnlyDictionary<string, string>))]

[JsonSerializable(typeof(Elvitia.Srv.Abstractions.Api.IngestResponse))]
public sealed partial class SrvJsonContext : JsonSerializerContext
{
}
