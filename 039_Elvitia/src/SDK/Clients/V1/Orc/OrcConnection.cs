using System.Collections.Concurrent;
using Elvitia.SDK.Interfaces.Authentication;
using Elvitia.SDK.Models;
using Grpc.Core;
using Grpc.Core.Interceptors;
using Grpc.Net.Client;

namespace Elvitia.SDK.Clients.V1.Orc;

/// <summary>
/// Shared channels to the Orc (one per address) and the interceptor that puts the caller's client
/// key on every call.
/// </summary>
public static class OrcConnection
{
    internal const string ClientKeyHeader = "x-elvitia-client-key";

    private static readonly ConcurrentDictionary<string, GrpcChannel> Channels = new();

    /// <summary>A call invoker to the Orc at <see cref="ElvitiaStaticSettings.OrcUrl"/>, as it is now.</summary>
    public static CallInvoker Create(IClientKeyProvider? keys) =>
        WithClientKey(Channels.GetOrAdd(ElvitiaStaticSettings.OrcUrl, url => GrpcChannel.ForAddress(url)), keys);

    public static CallInvoker WithClientKey(ChannelBase channel, IClientKeyProvider? keys) =>
        channel.Intercept(metadata =>
        {
            // Read per call, so a sign-in after the client was made is carried by its next call.
            var key = (keys ?? ElvitiaStaticSettings.DefaultClientKeyProvider).GetClientKey();
            if (!string.IsNullOrWhiteSpace(key))
                metadata.Add(ClientKeyHeader, key);
            return metadata;
        });
}
