using Elvitia.SDK.Clients.V1.Orc;
using Elvitia.SDK.Interfaces.Authentication;

namespace Elvitia.SDK.Clients.V1.SessionManagers;

/// <summary>
/// Holds a client's session: the key it calls with, its Orc connection and the session id it sends.
/// </summary>
public abstract class SessionManagerBase
{
    protected SessionManagerBase(SessionClientFactory sessionClientFactory, IClientKeyProvider? clientKeyProvider)
    {
        ClientKeyProvider = clientKeyProvider;
        SessionClient = sessionClientFactory.Create(clientKeyProvider);
    }

    /// <summary>The key source for calls; null means the static client key.</summary>
    public IClientKeyProvider? ClientKeyProvider { get; }

    public SessionClient SessionClient { get; }

    public string? SessionId { get; protected set; }

    public bool CheckIsConnected() => !string.IsNullOrWhiteSpace(SessionId);

    public virtual Task CloseAsync()
    {
        SessionId = null;
        return Task.CompletedTask;
    }
}
