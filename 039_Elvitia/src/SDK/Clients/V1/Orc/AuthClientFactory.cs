using Elvitia.SDK.Interfaces.Authentication;
using Elvitia.SDK.Models;

namespace Elvitia.SDK.Clients.V1.Orc;

public class AuthClientFactory
{
    private readonly IClientKeyProvider _clientKeyProvider;

    public AuthClientFactory() : this(ElvitiaStaticSettings.DefaultClientKeyProvider)
    {
    }

    public AuthClientFactory(IClientKeyProvider clientKeyProvider)
    {
        _clientKeyProvider = clientKeyProvider;
    }

    /// <summary>
    /// Makes a new client on each call, but the channel for the Orc URL is shared.
    /// </summary>
    public AuthClient Create() => new(OrcConnection.Create(_clientKeyProvider));
}
