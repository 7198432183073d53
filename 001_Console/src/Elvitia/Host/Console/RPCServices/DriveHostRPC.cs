namespace Elvitia.Host.Console.RPCServices
{
    /// <summary>
    /// The host's drive endpoint. No gRPC service definition for it exists and nothing calls one:
    /// drive shards and vector search reach the host as Orc commands
    /// (PeerShardTransferCommandHandler, VectorDbCommandHandler), so this service binds no methods.
    /// </summary>
    public class DriveHostRPC
    {
    }
}
