/*
 * Supplies the session manager that the orchestrated factory base uses to create PeerClient
 * instances.
 */
using Elvitia.SDK.Models;

namespace Elvitia.SDK.Clients.V1.Host;

public class PeerClientFactory : FullyOrchestratedClientFactory<PeerClient>
{
	public PeerClientFactory(Clients.V1.SessionManagers.PeerSessionManager sessionManager) : base(sessionManager)
	{
	}

	/// <summary>
	/// Without arguments, uses a new Orc session client factory and the SDK-wide default key
	/// provider.
	/// </summary>
	public PeerClientFactory() : this(new Elvitia.SDK.Clients.V1.SessionManagers.PeerSessionManager(new Orc.SessionClientFactory(), ElvitiaStaticSettings.DefaultClientKeyProvider))
	{
	}
}
