using Grpc.Core;

namespace Elvitia.SDK.Clients.V1.Orc;

/// <summary>
/// A session manager's connection to the Orc, carrying the manager's client key.
/// </summary>
public class SessionClient
{
    internal SessionClient(CallInvoker callInvoker)
    {
        CallInvoker = callInvoker;
    }

    internal CallInvoker CallInvoker { get; }
}
