/*
 * Wraps the Peers gRPC client with a channel that goes straight to a host address. It keeps the
 * key provider and the Orc session client it was built with.
 */
using Elvitia.SDK.Interfaces.Authentication;
using Grpc.Core;
using Grpc.Net.Client;

namespace Elvitia.SDK.Clients.V1.Host;

/// <summary>
/// A `PeersClient` for connecting directly to Peer.
/// </summary>
public class PeerClient : Elvitia.Protos.V1.PeersProto.PeersProtoClient
{
    public IClientKeyProvider ClientKeyProvider { get; }
    public Orc.SessionClient SessionClient { get; }

    /// <summary>
    /// Uses plain http on port 4242 unless another port is given.
    /// </summary>
    internal PeerClient(IClientKeyProvider clientKeyProvider, Orc.SessionClient sessionClient, string hostIpAddress, int port = 4242) : base(GrpcChannel.ForAddress($"http://{hostIpAddress}:{port}"))
    {
        ClientKeyProvider = clientKeyProvider;
        SessionClient = sessionClient;
        Initialize();
    }

    protected void Initialize()
    {
    }
}
