using Elvitia.SDK.Interfaces.Authentication;
using Elvitia.SDK.Models;

namespace Elvitia.SDK.Clients.V1.Orc;

public class MarketplaceClientFactory
{
    private readonly IClientKeyProvider _clientKeyProvider;

    public MarketplaceClientFactory() : this(ElvitiaStaticSettings.DefaultClientKeyProvider)
    {
    }

    public MarketplaceClientFactory(IClientKeyProvider clientKeyProvider)
    {
        _clientKeyProvider = clientKeyProvider;
    }

    /// <summary>
    /// Makes a new client on each call over the shared channel for the current Orc URL.
    /// </summary>
    public MarketplaceClient Create() => new(OrcConnection.Create(_clientKeyProvider));
}
