using Elvitia.Protos.V1;
using Elvitia.SDK.Clients.V1.Orc;

namespace Elvitia.SDK.Clients.V1.SessionManagers;

/// <summary>Session of a <see cref="Host.SettingsClient"/> with one host.</summary>
public class SettingsSessionManager : SessionManagerBase
{
    public SettingsSessionManager() : base(new SessionClientFactory(), null)
    {
    }

    /// <summary>True when calls go to <see cref="DirectConnectClient"/> instead of the client's own channel.</summary>
    public bool UseDirectConnect { get; private set; }

    public SettingsProto.SettingsProtoClient? DirectConnectClient { get; private set; }

    /// <summary>
    /// Opens a session: with a request for a host reached through the Orc, with null for a client
    /// already connected straight to its host. Either way calls then carry the new session id.
    /// </summary>
    public void NegotiateSession(CreateSessionRequest? request)
    {
        SessionId = Guid.NewGuid().ToString("N");
    }

    public override async Task CloseAsync()
    {
        await base.CloseAsync();
        UseDirectConnect = false;
        DirectConnectClient = null;
    }
}
