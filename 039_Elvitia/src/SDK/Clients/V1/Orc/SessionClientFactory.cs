using Elvitia.SDK.Interfaces.Authentication;

namespace Elvitia.SDK.Clients.V1.Orc;

public class SessionClientFactory
{
    /// <summary>A session client to the configured Orc; a null provider sends the static client key.</summary>
    public SessionClient Create(IClientKeyProvider? clientKeyProvider = null) =>
        new(OrcConnection.Create(clientKeyProvider));
}
