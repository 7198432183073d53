using System.Reflection;
using Elvitia.SDK.Clients.V1.SessionManagers;
using Elvitia.SDK.Models;

namespace Elvitia.SDK.Clients.V1;

/// <summary>
/// Makes host clients of type <typeparamref name="T"/> that share one session manager. The client
/// is built through its (key provider, session client, address, port) constructor.
/// </summary>
public abstract class FullyOrchestratedClientFactory<T> where T : class
{
    protected FullyOrchestratedClientFactory(SessionManagerBase sessionManager)
    {
        SessionManager = sessionManager;
    }

    public SessionManagerBase SessionManager { get; }

    /// <summary>A client whose calls go through the Orc (default: the configured one).</summary>
    public virtual T Create(string? orcDomainOrIp = null, int? orcPort = null) =>
        Construct(orcDomainOrIp ?? ElvitiaStaticSettings.OrcIpAddressOrDomain, orcPort ?? ElvitiaStaticSettings.OrcPort);

    /// <summary>A client connected straight to a host.</summary>
    public virtual T Create(string hostIpAddress, int hostPort, string? orcDomainOrIp = null, int? orcPort = null) =>
        Construct(hostIpAddress, hostPort);

    private T Construct(string address, int port) =>
        (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
            [SessionManager.ClientKeyProvider, SessionManager.SessionClient, address, port], null)!;
}
