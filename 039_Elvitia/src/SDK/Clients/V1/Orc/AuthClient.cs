using Elvitia.Protos.V1;
using Grpc.Core;

namespace Elvitia.SDK.Clients.V1.Orc;

/// <summary>Client of the Orc's auth service (one-time codes, client keys, the signed-in user).</summary>
public class AuthClient : AuthProto.AuthProtoClient
{
    internal AuthClient(CallInvoker callInvoker) : base(callInvoker)
    {
    }

    /// <summary>The user behind the client key this client sends.</summary>
    public AsyncUnaryCall<GetAuthenticatedUserResponse> GetAuthenticatedUserAsync() =>
        GetAuthenticatedUserAsync(new GetAuthenticatedUserRequest());
}
