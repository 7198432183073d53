using System.Collections.Concurrent;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Elvitia.Srv.Abstractions.Config;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Host.Tls;

/// <summary>
/// Picks the certificate to answer a TLS handshake with, by what the client asked for.
/// </summary>
/// <remarks>
/// <para>
/// Certificates live on the lead, not on the middle nodes, and a middle node can serve any site
/// that lands on it. When one has nothing loaded for the name a client asked for, it presents a
/// throwaway self-signed certificate rather than failing the handshake: a warning the user can
/// dismiss is better than a connection that will not open at all while a certificate is on its
/// way.
/// </para>
/// <para>
/// The fallback is created once per hostname a site is bound to and kept; any other name shares
/// the one made for <c>localhost</c>.
/// </para>
/// </remarks>
public sealed class CertificateSelector
{
    /// <summary>How long a host may be on a fallback before that is worth a warning.</summary>
    public static readonly TimeSpan FallbackWarnAfter = TimeSpan.FromMinutes(30);

    /// <summary>Repeat the warning this often for as long as that state lasts.</summary>
    public static readonly TimeSpan FallbackWarnEvery = TimeSpan.FromHours(1);

    private static readonly X509KeyStorageFlags TlsKeyFlags =
        OperatingSystem.IsWindows()
            ? X509KeyStorageFlags.Exportable
            : X509KeyStorageFlags.EphemeralKeySet;

    /// <summary>
    /// A stored fallback with less life than this is treated as gone.
    /// </summary>
    private static readonly TimeSpan FallbackMinRemaining = TimeSpan.FromDays(30);

    private readonly ILogger<CertificateSelector> _logger;
    private readonly string? _fallbackDirectory;
    private readonly TimeProvider _clock;
    private readonly ConcurrentDictionary<string, DateTimeOffset> _fallbackSince;
    private readonly ConcurrentDictionary<string, DateTimeOffset> _fallbackWarned;
    private readonly ConcurrentDictionary<string, SslStreamCertificateContext> _byHost;
    private readonly ConcurrentDictionary<string, SslStreamCertificateContext> _fallbacks;
    private volatile HashSet<string> _boundHosts = new(StringComparer.OrdinalIgnoreCase);

    public CertificateSelector(
        ILogger<CertificateSelector> logger,
        string? fallbackDirectory = null,
        TimeProvider? clock = null)
    {
        _logger = logger;
        _fallbackDirectory = fallbackDirectory;
        _clock = clock ?? TimeProvider.System;
        _fallbackSince = new ConcurrentDictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
        _fallbackWarned = new ConcurrentDictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
        _byHost = new ConcurrentDictionary<string, SslStreamCertificateContext>(StringComparer.OrdinalIgnoreCase);
        _fallbacks = new ConcurrentDictionary<string, SslStreamCertificateContext>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Number of hosts we have a real certificate for.</summary>
    public int Count => _byHost.Count;

    /// <summary>
    /// Loads the certificates in a snapshot over the ones already held for the same hosts.
    /// </summary>
    /// <remarks>
    /// A certificate that will not load - corrupt PFX, wrong password - is logged and skipped
    /// rather than failing the whole load, so one bad certificate cannot take down the sites
    /// that were working.
    /// </remarks>
    public void Apply(ConfigSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        _boundHosts = snapshot.Sites.SelectMany(site => site.Bindings, (_, binding) => binding.Host)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var loaded = 0;
        foreach (var descriptor in snapshot.Certificates)
        {
            if (string.IsNullOrEmpty(descriptor.Pkcs12Base64))
                continue;

            try
            {
                var collection = X509CertificateLoader.LoadPkcs12Collection(
                    Convert.FromBase64String(descriptor.Pkcs12Base64),
                    password: null,
                    keyStorageFlags: TlsKeyFlags);
                var context = BuildContext(collection);
                if (context is null)
                {
                    _logger.LogError(
                        "Certificate {Id} has no entry with a private key and cannot be presented.",
                        descriptor.Id);
                    continue;
                }

                foreach (var host in descriptor.SubjectNames)
                {
                    _byHost[host] = context;
                    _fallbackSince.TryRemove(host, out _);
                    _fallbackWarned.TryRemove(host, out _);
                }

                loaded++;
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
                _logger.LogError(ex,
                    "Certificate {Id} could not be loaded and will not be presented.",
                    descriptor.Id);
            }
        }

        if (loaded > 0)
            _logger.LogInformation("Loaded {Count} certificate(s) for TLS.", loaded);
    }

    /// <summary>
    /// The context to present for a requested hostname: the exact certificate, then one covering
    /// its wildcard, then a generated fallback.
    /// </summary>
    public SslStreamCertificateContext Select(string? hostName)
    {
        if (!string.IsNullOrEmpty(hostName))
        {
            if (_byHost.TryGetValue(hostName, out var exact))
                return exact;

            var dot = hostName.IndexOf('.');
            if (dot > 0 && _byHost.TryGetValue("*." + hostName[(dot + 1)..], out var wildcard))
                return wildcard;
        }

        return Fallback(hostName);
    }

    /// <summary>
    /// Builds a presentable context from a collection that may include the issuers.
    /// </summary>
    /// <remarks>
    /// <see cref="SslStreamCertificateContext.Create(X509Certificate2, X509Certificate2Collection?, bool)"/>
    /// wants the leaf carrying its key on its own and the rest fed in as intermediates.
    /// </remarks>
    private static SslStreamCertificateContext? BuildContext(X509Certificate2Collection collection)
    {
        X509Certificate2? leaf = null;
        var intermediates = new X509Certificate2Collection();

        foreach (var entry in collection)
        {
            if (leaf is null && entry.HasPrivateKey)
                leaf = entry;
            else
                intermediates.Add(entry);
        }

        return leaf is null
            ? null
            : SslStreamCertificateContext.Create(leaf, intermediates, offline: true);
    }

    private SslStreamCertificateContext Fallback(string? hostName)
    {
        // A name no site is bound to gets the shared localhost fallback, so made-up names do not
        // each cost a key, a file and a cache entry. A name under a *. binding gets that binding's.
        var host = string.IsNullOrWhiteSpace(hostName) ? "localhost" : SrvRuntime.BindingFor(hostName, _boundHosts.Contains) ?? "localhost";
        var context = _fallbacks.GetOrAdd(host, CreateFallback);
        WarnIfStale(host);
        return context;
    }

    /// <summary>
    /// Logs once an hour that a host is still on the self-signed certificate, until something
    /// replaces it.
    /// </summary>
    /// <remarks>
    /// Without this, a node stuck behind a certificate failure looks healthy - the handshakes
    /// complete - and the only visible symptom is a site that quietly stopped being trusted.
    /// </remarks>
    internal bool WarnIfStale(string host)
    {
        if (!_fallbackSince.TryGetValue(host, out var since))
            return false;

        var now = _clock.GetUtcNow();
        var age = now - since;
        if (age < FallbackWarnAfter)
            return false;

        if (_fallbackWarned.TryGetValue(host, out var warned) && now - warned < FallbackWarnEvery)
            return false;

        _fallbackWarned[host] = now;
        _logger.LogWarning(
            "{Host} has been on a self-signed fallback certificate for {Age:g}; no issued " +
            "certificate reached this lead. Check certificate renewal errors.",
            host, age);
        return true;
    }

    private static string SafeFileName(string host) =>
        string.Concat(host.ToLowerInvariant().Select(c =>
            char.IsLetterOrDigit(c) || c is '-' or '.' ? c : '_')) + ".pfx";

    private SslStreamCertificateContext CreateFallback(string host)
    {
        var now = _clock.GetUtcNow();
        var path = _fallbackDirectory is null ? null : Path.Combine(_fallbackDirectory, SafeFileName(host));

        // Reuse the stored one while it has a useful life left. A regenerated one changes the
        // thumbprint and invalidates every client that has pinned it, so it must not change on
        // restart - and must not be presented once it nears expiry either.
        if (path is not null && File.Exists(path))
        {
            try
            {
                var existing = X509CertificateLoader.LoadPkcs12(File.ReadAllBytes(path), null, TlsKeyFlags);
                if (existing.HasPrivateKey && existing.NotAfter.ToUniversalTime() - now.UtcDateTime > FallbackMinRemaining)
                {
                    // The time on the fallback counts from when it was made, not from this start.
                    _fallbackSince[host] = new DateTimeOffset(existing.NotBefore.ToUniversalTime()).AddMinutes(5);

                    _logger.LogWarning(
                        "Presenting the stored self-signed fallback for {Host} ({Thumbprint}). " +
                        "Clients will warn until a certificate is issued.",
                        host, existing.GetCertHashString(HashAlgorithmName.SHA256));
                    return SslStreamCertificateContext.Create(existing, null, offline: true);
                }
            }
            catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex,
                    "Stored fallback for {Host} could not be loaded; generating a new one.", host);
            }
        }

        var pfx = GenerateFallbackPfx(host, now);

        // Best effort. Several replicas share the volume, and a lost race is harmless: the file
        // left behind is loaded above next time.
        if (path is not null)
        {
            try
            {
                Directory.CreateDirectory(_fallbackDirectory!);
                var staging = path + ".tmp";
                File.WriteAllBytes(staging, pfx);
                File.Move(staging, path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex,
                    "Could not persist the fallback for {Host}; it will change on restart.", host);
            }
        }

        var cert = X509CertificateLoader.LoadPkcs12(pfx, null, TlsKeyFlags);
        _fallbackSince[host] = now;

        _logger.LogWarning(
            "Presenting a new self-signed fallback for {Host} ({Thumbprint}). Clients will warn " +
            "until a certificate is issued.",
            host, cert.GetCertHashString(HashAlgorithmName.SHA256));

        return SslStreamCertificateContext.Create(cert, null, offline: true);
    }

    /// <summary>
    /// A self-signed ECDSA certificate for <paramref name="host"/>, valid for a year.
    /// </summary>
    internal static byte[] GenerateFallbackPfx(string host, DateTimeOffset now)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        var request = new CertificateRequest(
            new X500DistinguishedName("CN=" + host),
            key,
            HashAlgorithmName.SHA256);

        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));

        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(host);
        request.CertificateExtensions.Add(san.Build());

        using var cert = request.CreateSelfSigned(now.AddMinutes(-5), now.AddYears(1));
        return cert.Export(X509ContentType.Pfx);
    }
}
