using Elvitia.SDK.Interfaces.Authentication;
using Elvitia.SDK.Models;
using Grpc.Core;
using Grpc.Core.Interceptors;
using Grpc.Net.Client;

namespace Elvitia.Host.Core.CommandServices.Containers;

/// <summary>Calls to the Orc at <see cref="ElvitiaStaticSettings.OrcUrl"/>, carrying the host's client key.</summary>
internal static class OrcCalls
{
    internal const string ClientKeyHeader = "x-elvitia-client-key";

    private static readonly Dictionary<string, GrpcChannel> Channels = new();

    internal static CallInvoker Create(IClientKeyProvider keys)
    {
        GrpcChannel channel;
        lock (Channels)
        {
            var url = ElvitiaStaticSettings.OrcUrl;
            if (!Channels.TryGetValue(url, out channel!))
                Channels[url] = channel = GrpcChannel.ForAddress(url);
        }
        return channel.Intercept(metadata =>
        {
            var key = keys.GetClientKey();
            if (!string.IsNullOrWhiteSpace(key))
                metadata.Add(ClientKeyHeader, key);
            return metadata;
        });
    }
}
