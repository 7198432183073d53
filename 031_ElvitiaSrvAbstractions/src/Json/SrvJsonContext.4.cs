using System.Text.Json.Serialization;
using Elvitia.Srv.Abstractions.Analytics;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Abstractions.Admin;

using Site = Elvitia.Srv.Abstractions.Sites.Site;
using Elvitia.Srv.Abstractions.Api;

namespace Elvitia.Srv.Abstractions.Json;

/// <summary>
/// Source-generated JSON context for every contract that crosses a network
/// boundary in this repo.
/// </summary>
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    IncludeFields = true,
    UseStringEnumConverter = true)]
// Site-runtime contract.
[JsonSerializable(typeof(Site))]
[JsonSerializable(typeof(IReadOnlyList<Site>))]
[JsonSerializable(typeof(SiteBinding))]
[JsonSerializable(typeof(SitePolicy))]
[JsonSerializable(typeof(SiteWorkload))]
[JsonSerializable(typeof(StaticWorkload))]
[JsonSerializable(typeof(ProxyWorkload))]
[JsonSerializable(typeof(ManagedAppWorkload))]
[JsonSerializable(typeof(AlnoVioWorkload))]
[JsonSerializable(typeof(ElvitiaMailWorkload))]
[JsonSerializable(typeof(MailDomainBinding))]
[JsonSerializable(typeof(IReadOnlyList<MailDomainBinding>))]
[JsonSerializable(typeof(ConfigSnapshot))]
[JsonSerializable(typeof(ClusterSettings))]
[JsonSerializable(typeof(HostSetup))]
[JsonSerializable(typeof(IReadOnlyList<HostSetup>))]
[JsonSerializable(typeof(NodeLan))]
[JsonSerializable(typeof(IReadOnlyList<NodeLan>))]
[JsonSerializable(typeof(AlnoVioOrigin))]
[JsonSerializable(typeof(ClusterSetup))]
[JsonSerializable(typeof(CertificateDescriptor))]
[JsonSerializable(typeof(IReadOnlyList<CertificateDescriptor>))]
[JsonSerializable(typeof(CertificateRevocationRecord))]
[JsonSerializable(typeof(IReadOnlyList<CertificateRevocationRecord>))]
[JsonSerializable(typeof(RevokeCertificateBody))]
[JsonSerializable(typeof(RevokeCertificateResponse))]
[JsonSerializable(typeof(AcmeHttpChallenge))]
[JsonSerializable(typeof(NodeDescriptor))]
[JsonSerializable(typeof(IReadOnlyList<NodeDescriptor>))]
[JsonSerializable(typeof(NodeCapacity))]
[JsonSerializable(typeof(NodeLoad))]
// Control-plane API contract.
[JsonSerializable(typeof(NodeJoinRequest))]
[JsonSerializable(typeof(NodeJoinResponse))]
[JsonSerializable(typeof(NodeEnrollRequest))]
[JsonSerializable(typeof(NodeEnrollResponse))]
[JsonSerializable(typeof(NodeEnrollment))]
[JsonSerializable(typeof(IReadOnlyList<NodeEnrollment>))]
[JsonSerializable(typeof(NodeEnrollmentNotice))]
[JsonSerializable(typeof(NodeHeartbeat))]
[JsonSerializable(typeof(NodeHeartbeatResponse))]
[JsonSerializable(typeof(AvailableUpdate))]
[JsonSerializable(typeof(NodeCommand))]
[JsonSerializable(typeof(IReadOnlyList<NodeCommand>))]
[JsonSerializable(typeof(NodeRosterResponse))]
[JsonSerializable(typeof(NodeReportReceipt))]
[JsonSerializable(typeof(ClusterDebug))]
[JsonSerializable(typeof(SiteRuntimeStatus))]
[JsonSerializable(typeof(IReadOnlyList<SiteRuntimeStatus>))]
[JsonSerializable(typeof(AnalyticsBatch))]
[JsonSerializable(typeof(RequestEvent))]
[JsonSerializable(typeof(IReadOnlyList<RequestEvent>))]
[JsonSerializable(typeof(ProblemPayload))]
[JsonSerializable(typeof(ServerInfo))]
// Admin-API contract.
[JsonSerializable(typeof(AdminUser))]
[JsonSerializable(typeof(IReadOnlyList<AdminUser>))]
[JsonSerializable(typeof(Role))]
[JsonSerializable(typeof(IReadOnlyList<Role>))]
[JsonSerializable(typeof(RoleAssignment))]
[JsonSerializable(typeof(IReadOnlyList<RoleAssignment>))]
[JsonSerializable(typeof(ApiToken))]
[JsonSerializable(typeof(IReadOnlyList<ApiToken>))]
[JsonSerializable(typeof(Principal))]
[JsonSerializable(typeof(AccountSummary))]
[JsonSerializable(typeof(IReadOnlyList<AccountSummary>))]
[JsonSerializable(typeof(ManagedDomain))]
[JsonSerializable(typeof(IReadOnlyList<ManagedDomain>))]
[JsonSerializable(typeof(DnsRecord))]
[JsonSerializable(typeof(IReadOnlyList<DnsRecord>))]
[JsonSerializable(typeof(DeploymentBundle))]
[JsonSerializable(typeof(IReadOnlyList<DeploymentBundle>))]
[JsonSerializable(typeof(AuditEntry))]
[JsonSerializable(typeof(IReadOnlyList<AuditEntry>))]
[JsonSerializable(typeof(LogEntry))]
[JsonSerializable(typeof(IReadOnlyList<LogEntry>))]
[JsonSerializable(typeof(SiteLogIngestRequest))]
[JsonSerializable(typeof(SiteLogLine))]
[JsonSerializable(typeof(LogIngestAck))]
[JsonSerializable(typeof(AnalyticsRollup))]
[JsonSerializable(typeof(IReadOnlyList<AnalyticsRollup>))]
[JsonSerializable(typeof(LiveStats))]
// Admin-API request/response bodies.
[JsonSerializable(typeof(SiteWriteRequest))]
[JsonSerializable(typeof(CreateTokenRequest))]
[JsonSerializable(typeof(TokenCreatedResponse))]
[JsonSerializable(typeof(AnalyticsResponse))]
[JsonSerializable(typeof(ClearLogsResponse))]
[JsonSerializable(typeof(ClusterUpdateStatus))]
[JsonSerializable(typeof(JoinTokenResponse))]
[JsonSerializable(typeof(RolloutRetryResponse))]
[JsonSerializable(typeof(AttachDomainRequest))]
[JsonSerializable(typeof(PointAtRequest))]
[JsonSerializable(typeof(MailDnsRequest))]
[JsonSerializable(typeof(MailPtrRequest))]
[JsonSerializable(typeof(PinSiteRequest))]
[JsonSerializable(typeof(IssueCertificateRequest))]
[JsonSerializable(typeof(ProviderStatus))]
[JsonSerializable(typeof(IReadOnlyList<ProviderStatus>))]
[JsonSerializable(typeof(ProviderCredentialsResponse))]
[JsonSerializable(typeof(DomainAvailability))]
[JsonSerializable(typeof(IReadOnlyDictionary<string, string>))]
[JsonSerializable(typeof(IngestResponse))]
public sealed partial class SrvJsonContext : JsonSerializerContext;
