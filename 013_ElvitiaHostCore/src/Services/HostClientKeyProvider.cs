using Elvitia.SDK.Interfaces.Authentication;
using Elvitia.SDK.Models;

namespace Elvitia.Host.Core.Services;

/// <summary>
/// The host's own client key, made from its secret key by
/// <see cref="CommandServices.Containers.OrcContainer.CreateHostClientKey"/>; sent on the host's
/// Orc calls.
/// </summary>
public sealed class HostClientKeyProvider : IClientKeyProvider
{
    private volatile string? _clientKey;

    public string? GetClientKey() => _clientKey;

    /// <summary>Keeps the key and publishes it process-wide for SDK clients made later.</summary>
    public void SetClientKey(string? clientKey)
    {
        _clientKey = clientKey;
        ElvitiaStaticSettings.ClientKey = clientKey;
    }
}
