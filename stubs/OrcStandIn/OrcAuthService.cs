// Stand-in for the Orc sign-in/orchestrator service (an outside server): its auth service.
// One-time codes go to the log instead of an e-mail or text message.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Elvitia.Protos.V1;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace OrcStandIn;

public sealed class OrcAuthService(OrcStore store, ILogger<OrcAuthService> logger) : AuthProto.AuthProtoBase
{
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan UserKeyLifetime = TimeSpan.FromDays(30);
    private static readonly TimeSpan HostKeyLifetime = TimeSpan.FromHours(1);

    // Codes live only as long as the process: one pending code per address.
    private static readonly ConcurrentDictionary<string, (string Code, DateTime ExpiresUtc)> Codes = new(StringComparer.OrdinalIgnoreCase);

    public override Task<SendAuthCodeResponse> SendAuthCode(SendAuthCodeRequest request, ServerCallContext context)
    {
        var address = request.EmailOrPhone.Trim();
        if (address.Length == 0)
            return Task.FromResult(new SendAuthCodeResponse { Success = false, ErrorMessage = "An e-mail address or phone number is required." });

        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        Codes[address] = (code, DateTime.UtcNow + CodeLifetime);
        logger.LogInformation("One-time code for {Address}: {Code}", address, code);
        return Task.FromResult(new SendAuthCodeResponse { Success = true });
    }

    public override Task<ValidateAuthCodeResponse> ValidateAuthCode(ValidateAuthCodeRequest request, ServerCallContext context)
    {
        var address = request.EmailOrPhone.Trim();
        if (!Codes.TryGetValue(address, out var pending) || pending.ExpiresUtc < DateTime.UtcNow
            || !CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(pending.Code), System.Text.Encoding.UTF8.GetBytes(request.AuthCode.Trim())))
        {
            return Task.FromResult(new ValidateAuthCodeResponse { Success = false, ErrorMessage = "That verification code is not valid." });
        }

        // A code signs in once.
        Codes.TryRemove(address, out _);
        var user = store.GetOrCreateUser(address);
        var key = store.IssueClientKey(user.Id, user.AccountId, string.IsNullOrWhiteSpace(request.AppId) ? null : request.AppId, UserKeyLifetime);
        return Task.FromResult(new ValidateAuthCodeResponse
        {
            Success = true,
            ClientKey = key.Key,
            KeyExpiration = Timestamp.FromDateTime(key.ExpiresUtc),
            UserName = user.EmailOrPhone,
            UserRole = (UserRoles)user.Role,
            AccountId = user.AccountId,
            AccountName = user.AccountName,
        });
    }

    public override Task<GetAuthenticatedUserResponse> GetAuthenticatedUser(GetAuthenticatedUserRequest request, ServerCallContext context)
    {
        var key = store.FindClientKey(context.RequestHeaders.GetValue("x-elvitia-client-key"));
        var user = store.FindUser(key?.UserId);
        if (key is null || user is null)
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Unknown or expired client key."));

        var response = new GetAuthenticatedUserResponse
        {
            AccountId = user.AccountId,
            User = new User { Id = user.Id, Name = user.EmailOrPhone, EmailAddress = user.EmailOrPhone, Role = (UserRoles)user.Role, AllowedToLogin = true },
        };
        if (key.IssuingAppId is not null) response.IssuingAppId = key.IssuingAppId;
        return Task.FromResult(response);
    }

    public override Task<ValidateClientKeyResponse> ValidateClientKey(ValidateClientKeyRequest request, ServerCallContext context)
    {
        // Only a registered app or host may ask.
        if (store.FindSecretKey(request.SecretKey) is null)
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Unknown secret key."));
        var key = store.FindClientKey(request.ClientKey);
        return Task.FromResult(key is null
            ? new ValidateClientKeyResponse { IsValid = false }
            : new ValidateClientKeyResponse { IsValid = true, UserAccountId = key.AccountId });
    }

    public override Task<CreateClientKeyResponse> CreateClientKey(CreateClientKeyRequest request, ServerCallContext context)
    {
        var secret = store.FindSecretKey(request.SecretKey)
            ?? throw new RpcException(new Status(StatusCode.PermissionDenied, "Unknown secret key."));
        var key = store.IssueClientKey(null, secret.AccountId, null, HostKeyLifetime);
        return Task.FromResult(new CreateClientKeyResponse { ClientKey = key.Key });
    }
}
