/*
 * Calls the host Settings service only inside a negotiated session. Each constructor wraps its
 * channel with an interceptor that adds the client key header to every call, then starts session
 * negotiation. The Orc constructor names a host, while the direct-channel constructor passes no
 * request. GetAll and SetAll calls go through the overrides here, which require a live session,
 * fill in a blank session id, and then route either to the session manager's direct-connect client
 * or to the base channel.
 */
using Elvitia.Protos.V1;
using Elvitia.SDK.Clients.V1.SessionManagers;
using Elvitia.SDK.Models;
using Grpc.Core;
using Grpc.Core.Interceptors;
using Grpc.Net.Client;
using System;
using System.Threading.Tasks;

namespace Elvitia.SDK.Clients.V1.Host;

public class SettingsClient : SettingsProto.SettingsProtoClient
{
    public SettingsSessionManager SessionManager { get; }

	/// <summary>
	/// Reads the key at each call, not once, so a provider that rotates keys is honoured. Without a
	/// provider, the SDK-wide static key is sent.
	/// </summary>
	internal SettingsClient(SettingsSessionManager sessionManager, string hostId) : base(GrpcChannel.ForAddress(ElvitiaStaticSettings.OrcUrl).Intercept(metadata =>
	{
        if (sessionManager.ClientKeyProvider != null)
        {
            metadata.Add("x-elvitia-client-key", sessionManager.ClientKeyProvider.GetClientKey());
        }
        else
        {
            metadata.Add("x-elvitia-client-key", ElvitiaStaticSettings.ClientKey);
        }

        return metadata;
	}))
	{
        SessionManager = sessionManager;
        // Asks for a session tied to this host id. Later calls take their session id from the
        // session manager.
        SessionManager.NegotiateSession(new CreateSessionRequest
		{
			HostId = hostId
		});
    }


	/// <summary>
	/// Connects to a direct host address over plain http and delegates to the channel constructor
	/// below.
	/// </summary>
	internal SettingsClient(SettingsSessionManager sessionManager, string hostIpAddress, int port) : this(sessionManager, GrpcChannel.ForAddress($"http://{hostIpAddress}:{port}"))
	{
    }

    internal SettingsClient(SettingsSessionManager sessionManager, GrpcChannel connectionChannel) : base(connectionChannel.Intercept(metadata =>
    {
        if (sessionManager.ClientKeyProvider != null)
        {
            metadata.Add("x-elvitia-client-key", sessionManager.ClientKeyProvider.GetClientKey());
        }
        else
        {
            metadata.Add("x-elvitia-client-key", ElvitiaStaticSettings.ClientKey);
        }

        return metadata;
    }))
    {
        SessionManager = sessionManager;
        // Negotiates without a request, unlike the Orc constructor, which names the host.
        SessionManager.NegotiateSession(null);
    }

    /// <summary>
    /// Ends the session through the session manager.
    /// </summary>
    public async Task CloseAsync()
	{
		if (SessionManager != null)
		{
            await SessionManager.CloseAsync();
        }
	}


    protected internal GetAllSettingsResponse GetAll(CallOptions options)
    {
        return GetAll(new GetAllSettingsRequest(), options);
    }

    public GetAllSettingsResponse GetAll()
    {
        return GetAll(new CallOptions());
    }

    /// <summary>
    /// Base overloads that take headers and a deadline build CallOptions and call this override, so
    /// they get the same checks.
    /// </summary>
    public override GetAllSettingsResponse GetAll(GetAllSettingsRequest request, CallOptions options)
    {
        if (SessionManager.CheckIsConnected() == false)
        {
            throw new Exception("Client must be connected.");
        }

        // A session id set by the caller is kept. Only a null, empty or whitespace id is replaced,
        // and the caller's request object is changed in place.
        if (string.IsNullOrWhiteSpace(request.SessionId) == true)
        {
            request.SessionId = SessionManager.SessionId;
        }

        // With direct connect on, the Orc channel is bypassed. The direct client is assumed to be
        // set whenever UseDirectConnect is true.
        if (SessionManager.UseDirectConnect)
        {
            return SessionManager.DirectConnectClient!.GetAll(request, options);
        }

        return base.GetAll(request, options);

    }

    /// <summary>
    /// Follows the same rules as GetAll. The connection check throws at once, before any call
    /// object exists, so the caller sees the error at the call, not when awaiting.
    /// </summary>
    public override AsyncUnaryCall<GetAllSettingsResponse> GetAllAsync(GetAllSettingsRequest request, CallOptions options)
    {
        if (SessionManager.CheckIsConnected() == false)
        {
            throw new Exception("Client must be connected.");
        }

        if (string.IsNullOrWhiteSpace(request.SessionId) == true)
        {
            request.SessionId = SessionManager.SessionId;
        }

        if (SessionManager.UseDirectConnect)
        {
            return SessionManager.DirectConnectClient!.GetAllAsync(request, options);
        }

        return base.GetAllAsync(request, options);
    }

    protected internal AsyncUnaryCall<GetAllSettingsResponse> GetAllAsync(CallOptions options)
    {
        return GetAllAsync(new GetAllSettingsRequest(), options);
    }

    public AsyncUnaryCall<GetAllSettingsResponse> GetAllAsync()
    {
        return GetAllAsync(new CallOptions());
    }

    /// <summary>
    /// Applies the same session check, id fill and routing as GetAll to writes.
    /// </summary>
    public override SetAllSettingsResponse SetAll(SetAllSettingsRequest request, CallOptions options)
    {
        if (SessionManager.CheckIsConnected() == false)
        {
            throw new Exception("Client must be connected.");
        }

        if (string.IsNullOrWhiteSpace(request.SessionId) == true)
        {
            request.SessionId = SessionManager.SessionId;
        }

        if (SessionManager.UseDirectConnect)
        {
            return SessionManager.DirectConnectClient!.SetAll(request, options);
        }

        return base.SetAll(request, options);
    }

    public override AsyncUnaryCall<SetAllSettingsResponse> SetAllAsync(SetAllSettingsRequest request, CallOptions options)
    {
        if (SessionManager.CheckIsConnected() == false)
        {
            throw new Exception("Client must be connected.");
        }

        if (string.IsNullOrWhiteSpace(request.SessionId) == true)
        {
            request.SessionId = SessionManager.SessionId;
        }

        if (SessionManager.UseDirectConnect)
        {
            return SessionManager.DirectConnectClient!.SetAllAsync(request, options);
        }

        return base.SetAllAsync(request, options);
    }
}
