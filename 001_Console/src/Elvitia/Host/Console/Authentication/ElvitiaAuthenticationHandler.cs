using System.Security.Claims;
using System.Text.Encodings.Web;
using Elvitia.Host.Core.Services;
using Elvitia.Protos.V1;
using Elvitia.SDK.Clients.V1.Orc;
using Elvitia.SDK.Models;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace Elvitia.Host.Console.Authentication
{
    /// <summary>
    /// Authenticates callers by the client key they send in <c>x-elvitia-client-key</c>: the host's
    /// own key, or a key the Orc confirms for this host's secret key. Calls without the header
    /// carry no identity.
    /// </summary>
    public class ElvitiaAuthenticationHandler : AuthenticationHandler<ElvitiaAuthenticationOptions>
    {
        public const string ClientKeyHeader = "x-elvitia-client-key";

        private readonly HostClientKeyProvider _hostKey;
        private readonly AuthClientFactory _authClients;

        public ElvitiaAuthenticationHandler(IOptionsMonitor<ElvitiaAuthenticationOptions> options, ILoggerFactory logger,
            UrlEncoder encoder, HostClientKeyProvider hostKey, AuthClientFactory authClients)
            : base(options, logger, encoder)
        {
            _hostKey = hostKey;
            _authClients = authClients;
        }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            // A missing header reads as an empty string; a repeated header's values are joined
            // with commas, which no stored key is likely to equal.
            var clientKey = Request.Headers[ClientKeyHeader].ToString();
            // NoResult leaves the call anonymous; endpoints marked [Authorize] then answer with
            // this scheme's challenge.
            if (string.IsNullOrWhiteSpace(clientKey))
                return AuthenticateResult.NoResult();

            string accountId;
            if (clientKey == _hostKey.GetClientKey())
            {
                // The host's own key needs no round trip to the Orc, and its account_id claim is
                // empty.
                accountId = string.Empty;
            }
            else
            {
                try
                {
                    // The check is cancelled when the caller aborts. Protobuf string fields reject
                    // null, so a missing secret key is sent as empty.
                    var response = await _authClients.Create().ValidateClientKeyAsync(new ValidateClientKeyRequest
                    {
                        SecretKey = ElvitiaStaticSettings.SecretKey ?? string.Empty,
                        ClientKey = clientKey,
                    }, cancellationToken: Context.RequestAborted);
                    if (!response.IsValid)
                        return AuthenticateResult.Fail("Invalid client key.");
                    accountId = response.UserAccountId ?? string.Empty;
                }
                catch (Exception ex)
                {
                    // Any failure to reach the Orc, cancellation included, fails authentication
                    // instead of throwing out of the handler.
                    return AuthenticateResult.Fail($"The client key could not be checked: {ex.GetBaseException().Message}");
                }
            }

            var identity = new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.NameIdentifier, clientKey),
                new Claim("account_id", accountId),
            }, Scheme.Name);
            return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name));
        }
    }
}
