/*
 * Builds gRPC clients for the ZALTARIA desktop service over one lazily created channel, which
 * every client shares until Dispose releases it. Each client's interceptor adds the client key to
 * the call metadata, and adds the account id when a session was valid at Create time. The address
 * comes from the environment, then configuration, then the Orc host settings.
 */
using static Elvitia.Zaltaria.V1.ZaltariaDesktop;
using Elvitia.SDK.Interfaces.Authentication;
using Elvitia.SDK.Models;
using Grpc.Core;
using Grpc.Core.Interceptors;
using Grpc.Net.Client;
using Microsoft.Extensions.Configuration;

namespace Zaltaria.Sso;

/// <summary>
/// Grpc ZALTARIA desktop client factory. Carries the client key and account id
/// of the current session in call metadata.
/// </summary>
public sealed class ZaltariaDesktopClientFactory(
    IClientKeyProvider keys,
    ElvitiaSessionStore sessions,
    IConfiguration config) : IDisposable
{
    private readonly object _gate = new();
    private GrpcChannel? _channel;

    public ZaltariaDesktopClient Create()
    {
        AppContext.SetSwitch("System.Net.Http.SocketsHttpHandler.Http2UnencryptedSupport", true);

        var session = sessions.Load();
        if (session is not null && session.IsValid)
            ElvitiaStaticSettings.ClientKey = session.ClientKey;

        var invoker = Channel().Intercept(metadata =>
        {
            var current = sessions.Load();
            // The key is resolved on every call. The provider's key wins; otherwise, for a
            // still-valid stored session, the static key is used, or else the session's own key.
            // If none is found, the header is omitted.
            var key = keys.GetClientKey()
                      ?? (current is not null && current.IsValid
                          ? ElvitiaStaticSettings.ClientKey ?? current.ClientKey
                          : null);
            if (!string.IsNullOrWhiteSpace(key))
                metadata.Add("x-elvitia-client-key", key);
            // The account id comes from the session loaded when Create ran, not from the per-call
            // reload above.
            if (session is not null && session.IsValid)
                metadata.Add("x-elvitia-account-id", session.AccountId);
            return metadata;
        });

        return new ZaltariaDesktopClient(invoker);
    }

    public void Dispose()
    {
        GrpcChannel? channel;
        // The channel is detached under the lock and disposed outside it; a later Create builds a
        // fresh channel.
        lock (_gate)
        {
            channel = _channel;
            _channel = null;
        }
        channel?.Dispose();
    }

    private GrpcChannel Channel()
    {
        lock (_gate)
        {
            // The channel is created once under the lock and reused; both message limits are 16 ×
            // 1024 × 1024 = 16,777,216 bytes.
            return _channel ??= GrpcChannel.ForAddress(ResolveAddress(), new GrpcChannelOptions
            {
                MaxReceiveMessageSize = 16 * 1024 * 1024,
                MaxSendMessageSize = 16 * 1024 * 1024,
            });
        }
    }

    private string ResolveAddress()
    {
        // Order of precedence is environment variable, then Zaltaria:OrcGrpc, then the shared Orc host
        // settings.
        var env = Environment.GetEnvironmentVariable("ZALTARIA_ORC_ENDPOINT");
        if (!string.IsNullOrWhiteSpace(env))
            return env.Trim();

        var fromAppSettings = config["Zaltaria:OrcGrpc"];
        if (!string.IsNullOrWhiteSpace(fromAppSettings))
            return fromAppSettings.Trim();

        var scheme = ElvitiaStaticSettings.OrcUseSSL ? "https" : "http";
        return $"{scheme}://{ElvitiaStaticSettings.OrcIpAddressOrDomain}:{ElvitiaStaticSettings.OrcPort}";
    }
}
