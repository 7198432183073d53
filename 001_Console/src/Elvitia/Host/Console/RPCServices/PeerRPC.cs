using Elvitia.Protos.V1;

namespace Elvitia.Host.Console.RPCServices
{
    /// <summary>PeersProto on the host, behind the SDK's PeerClient; the service defines no rpc yet.</summary>
    public class PeerRPC : PeersProto.PeersProtoBase
    {
    }
}
