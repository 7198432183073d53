using Elvitia.Protos.V1;
using Grpc.Core;

namespace Elvitia.SDK.Clients.V1.Orc;

/// <summary>Client of the Orc's marketplace service.</summary>
public class MarketplaceClient : MarketplaceProto.MarketplaceProtoClient
{
    internal MarketplaceClient(CallInvoker callInvoker) : base(callInvoker)
    {
    }
}
