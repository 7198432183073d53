using Elvitia.SDK.Clients.V1.Orc;
using Elvitia.SDK.Interfaces.Authentication;

namespace Elvitia.SDK.Clients.V1.SessionManagers;

/// <summary>Session of a <see cref="Host.PeerClient"/> with another host.</summary>
public class PeerSessionManager : SessionManagerBase
{
    public PeerSessionManager(SessionClientFactory sessionClientFactory, IClientKeyProvider clientKeyProvider)
        : base(sessionClientFactory, clientKeyProvider)
    {
    }
}
