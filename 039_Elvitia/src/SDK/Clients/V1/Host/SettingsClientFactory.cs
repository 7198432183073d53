/*
 * Limits SettingsClient creation to host-bound overloads: both overrides that take only Orc or
 * host addresses always throw.
 */
using System;

namespace Elvitia.SDK.Clients.V1.Host;

public class SettingsClientFactory : FullyOrchestratedClientFactory<SettingsClient>
{
	public SettingsClientFactory(Clients.V1.SessionManagers.SettingsSessionManager sessionManager) : base(sessionManager)
	{

	}

	public SettingsClientFactory() : this(new Clients.V1.SessionManagers.SettingsSessionManager())
	{

	}

    /// <summary>
    /// Throws because a settings session needs a host. The exception message points callers to
    /// Create(hostId).
    /// </summary>
    public override SettingsClient Create(string? orcDomainOrIp = null, int? orcPort = null)
    {
        throw new Exception("You cannot create a SettingsClient without providing context to the specific Host. Use Create(hostId).");
    }

    /// <summary>
    /// Gives the same refusal for the host-address overload.
    /// </summary>
    public override SettingsClient Create(string hostIpAddress, int hostPort, string? orcDomainOrIp = null, int? orcPort = null)
    {
        throw new Exception("You cannot create a SettingsClient without providing context to the specific Host. Use Create(hostId).");
    }
}
