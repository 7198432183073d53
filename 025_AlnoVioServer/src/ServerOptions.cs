using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace AlnoVio.Server;

/// <summary>Composition options for the HTTP host around a <see cref="Execution.ElvitiaDatabase"/>.</summary>
public sealed class ServerOptions
{
    /// <summary>Loopback by default: exposing the engine beyond localhost is a deliberate choice.</summary>
    public IPAddress Address { get; set; } = IPAddress.Loopback;

    public int Port { get; set; }

    /// <summary>
    /// Serves TLS when set. Without one the server is HTTP only, which is acceptable on loopback and
    /// is not anywhere else.
    /// </summary>
    public X509Certificate2? Certificate { get; set; }

    /// <summary>
    /// Acknowledges that a non-loopback endpoint will serve plaintext on purpose, for the case where
    /// something in front of this process (a load balancer, a TLS gateway) is terminating. A loopback
    /// address and a configured <see cref="Certificate"/> both need no acknowledgement.
    /// </summary>
    public bool AllowPlaintextRemote { get; set; }

    /// <summary>Scrubs paths out of log output; <see cref="OutputRedactor.None"/> redacts nothing.</summary>
    public OutputRedactor Redactor { get; set; } = OutputRedactor.None;

    /// <summary>
    /// Bearer tokens, mapped to the principal each one runs as.
    /// </summary>
    /// <remarks>
    /// A token is a shared secret and the principal is what it is allowed to do, so both are chosen
    /// by whoever configures the server. Supplying none is an error rather than a way to run
    /// anonymously.
    /// </remarks>
    public Dictionary<string, string> Tokens { get; } = new(StringComparer.Ordinal);

    /// <summary>Cap on rows returned by one call; <c>0</c> for no limit.</summary>
    public int MaxRowsPerCall { get; set; } = 200;

    /// <summary>Wall-clock limit on a single statement; <c>0</c> for none. Thirty seconds by default.</summary>
    public TimeSpan StatementTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>How the server validates an SSO token and maps it to a database principal.</summary>
    public SsoOptions Sso { get; set; } = new();

    /// <summary>
    /// How long a transaction session may sit unused before it is rolled back and discarded.
    /// </summary>
    /// <remarks>
    /// An unused session has its transaction open against the database, so an abandoned one has to
    /// be ended. Every use renews the lease.
    /// </remarks>
    public TimeSpan SessionIdle { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>Most sessions open at once.</summary>
    /// <remarks>
    /// Without a ceiling a caller that opens sessions faster than the idle lease ends them fills the
    /// database with idle connections. Opening one more than this is refused rather than evicting
    /// another.
    /// </remarks>
    public int MaxSessions { get; set; } = 32;

    /// <summary>Origins allowed to call the server, compared exactly, never as a prefix.</summary>
    public HashSet<string> AllowedOrigins { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Whether <c>GET /health</c> declares its version in a response header. Off by default.
    /// </summary>
    public bool HealthVersionHeader { get; set; }

    /// <summary>
    /// Exposes the server's own catalogue of tables, endpoints and procedures to callers.
    /// </summary>
    /// <remarks>
    /// Off by default, because the view is metadata a caller has not asked for.
    /// </remarks>
    public bool AgentSchema { get; set; }

    /// <summary>
    /// Throws on the first problem found, checking in this order: tokens, row cap, SSO, timeout,
    /// certificate, then the plaintext binding.
    /// </summary>
    public void Validate()
    {
        if (Tokens.Count == 0)
        {
            throw new InvalidOperationException(
                "this server has no tokens, so every caller would be anonymous: add at least one to "
                + "ServerOptions.Tokens, mapping it to the principal its holder runs as. There is "
                + "deliberately no way to run without one.");
        }
        foreach (var (token, principal) in Tokens)
        {
            // Length is counted in UTF-16 characters. A whitespace-only token is rejected whatever
            // its length.
            if (string.IsNullOrWhiteSpace(token) || token.Length < 16)
            {
                throw new InvalidOperationException(
                    "a bearer token must be at least 16 characters: a short one is a password, and this "
                    + "is the only thing standing between a caller and the database");
            }
            if (string.IsNullOrWhiteSpace(principal))
            {
                throw new InvalidOperationException(
                    "every token must name the principal it runs as; an empty one would run as the "
                    + "database's owner, which is the opposite of what a token is for");
            }
        }
        // Zero is allowed and means no cap. A negative value throws ArgumentOutOfRangeException,
        // not the InvalidOperationException used elsewhere.
        ArgumentOutOfRangeException.ThrowIfNegative(MaxRowsPerCall);
        // Always called; it returns at once when SSO is disabled.
        Sso.Validate();
        if (StatementTimeout < TimeSpan.Zero)
        {
            throw new InvalidOperationException("StatementTimeout cannot be negative; zero means no limit");
        }
        // A certificate without its key cannot serve a single connection, and the failure otherwise
        // only appears at the first TLS handshake.
        if (Certificate is { HasPrivateKey: false } certificate)
        {
            // Checked only when a certificate is set; with none, the plaintext rule below applies
            // instead.
            throw new InvalidOperationException(
                $"the certificate for '{certificate.Subject}' has no private key, so it cannot terminate "
                + "TLS: a PKCS#12 file exported without one, or a public certificate on its own, will "
                + "load and then fail to serve");
        }
        // IPAddress.Any is not loopback, so binding every interface needs a certificate or the
        // acknowledgement.
        if (!IPAddress.IsLoopback(Address) && Certificate is null && !AllowPlaintextRemote)
        {
            throw new InvalidOperationException(
                $"binding to {Address} without a certificate would publish a plaintext SQL endpoint: "
                + $"statements, results and bearer tokens would all cross the network readable. Set "
                + $"{nameof(Certificate)}, or {nameof(AllowPlaintextRemote)} if something else is "
                + "terminating TLS in front of this.");
        }
    }
}
