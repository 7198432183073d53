using Elvitia.Protos.V1;
using Elvitia.SDK.Interfaces.Authentication;
using Grpc.Core;
using Grpc.Net.Client;

namespace Elvitia.SDK.Clients.V1.Orc;

/// <summary>
/// A short-lived client of the Orc at a given address, owning its channel. Failed calls throw
/// <see cref="OrcApiException"/>.
/// </summary>
public sealed class OrcApiClient : IDisposable
{
    /// <summary>
    /// Owned by this client and disposed with it, unlike OrcConnection's shared channels.
    /// </summary>
    private readonly GrpcChannel _channel;
    private readonly AuthProto.AuthProtoClient _auth;
    private readonly AccountsProto.AccountsProtoClient _accounts;

    public OrcApiClient(IClientKeyProvider clientKeyProvider, Uri baseUrl)
    {
        _channel = GrpcChannel.ForAddress(baseUrl);
        var invoker = OrcConnection.WithClientKey(_channel, clientKeyProvider);
        _auth = new AuthProto.AuthProtoClient(invoker);
        _accounts = new AccountsProto.AccountsProtoClient(invoker);
    }

    /// <summary>
    /// The deadline is fixed when the call starts. A timeout that passes surfaces as
    /// OrcApiException with DeadlineExceeded.
    /// </summary>
    public Task<GetAuthenticatedUserResponse> GetCurrentUserAsync(GetAuthenticatedUserRequest request, TimeSpan timeout, CancellationToken cancellationToken = default) =>
        Call(() => _auth.GetAuthenticatedUserAsync(request, deadline: DateTime.UtcNow + timeout, cancellationToken: cancellationToken).ResponseAsync);

    public Task<GetAccountResponse> GetAccountAsync(GetAccountRequest request, TimeSpan timeout, CancellationToken cancellationToken = default) =>
        Call(() => _accounts.GetAsync(request, deadline: DateTime.UtcNow + timeout, cancellationToken: cancellationToken).ResponseAsync);

    private static async Task<T> Call<T>(Func<Task<T>> call)
    {
        try
        {
            // ConfigureAwait(false) keeps the continuation off the caller's synchronization
            // context.
            return await call().ConfigureAwait(false);
        }
        catch (RpcException ex)
        {
            // Only RpcException is wrapped. Its status detail becomes the message, and the
            // original stays as the inner exception.
            throw new OrcApiException(ex.StatusCode, ex.Status.Detail, ex);
        }
    }

    public void Dispose() => _channel.Dispose();
}
