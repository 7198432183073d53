namespace Elvitia.Srv.Control.Certificates;

/// <summary>
/// Configuration for the certificate layer, bound from the host's <c>Certificates</c> section.
/// </summary>
public sealed class CertificateOptions
{
    /// <summary>
    /// This must match the configuration section name these options are bound from.
    /// </summary>
    public const string SectionName = "Certificates";

    /// <summary>
    /// Organization recorded in the control plane's internal CA and every certificate it issues.
    /// </summary>
    public string Organization { get; set; } = "ElvitiaSrv";

    /// <summary>
    /// The ACME directory node certificates are issued from. Defaults to Let's Encrypt production.
    /// </summary>
    public string AcmeDirectory { get; set; } = "https://acme-v02.api.letsencrypt.org/directory";

    /// <summary>
    /// Contact addresses registered with the ACME account (e.g. <c>mailto:ops@example.com</c>), so
    /// Let's Encrypt can warn before issuance breaks rather than after.
    /// </summary>
    public IList<string> AcmeContacts { get; } = new List<string>();

    /// <summary>
    /// When <see langword="false"/> (the default), a staging <see cref="AcmeDirectory"/> is replaced
    /// by production — staging roots are untrusted, so a staging directory would mint certificates
    /// nothing trusts.
    /// </summary>
    public bool AllowStagingAcme { get; set; }

    /// <summary>
    /// <see cref="AcmeDirectory"/> as it is actually used: the same value unless
    /// <see cref="AllowStagingAcme"/> is <see langword="false"/> and the value names a staging
    /// directory, in which case production is substituted.
    /// </summary>
    public string EffectiveAcmeDirectory
    {
        get
        {
            // The test is a case-insensitive substring check, so any URL containing "Staging"
            // anywhere is replaced, host or path alike.
            if (AllowStagingAcme || !AcmeDirectory.Contains("staging", StringComparison.OrdinalIgnoreCase))
            {
                return AcmeDirectory;
            }

            // This literal repeats the AcmeDirectory default, so the two must be changed together.
            return "https://acme-v02.api.letsencrypt.org/directory";
        }
    }

    /// <summary>Renew when the current certificate is within this window of expiry.</summary>
    public TimeSpan RenewBefore { get; set; } = TimeSpan.FromDays(30);

    /// <summary>How often the background maintenance service checks certificate health.</summary>
    /// <remarks>Defaults to <b>6 hours</b>.</remarks>
    public TimeSpan CheckInterval { get; set; } = TimeSpan.FromHours(6);

    /// <summary>
    /// How close the published CRL's <c>nextUpdate</c> may come before the renewal pass republishes
    /// it.
    /// </summary>
    public TimeSpan RepublishCrlBefore { get; set; } = TimeSpan.FromDays(2);

    /// <summary>
    /// The address this control plane is reachable on from off-node, where its own certificates'
    /// CDPs point.
    /// </summary>
    public Uri? PublicBaseAddress { get; set; }

    /// <summary>The CRL endpoint to embed in issued certificates, or <see langword="null"/> when no
    /// <see cref="PublicBaseAddress"/> is configured.</summary>
    public Uri? ResolveCrlEndpoint() =>
        PublicBaseAddress is null ? null : new Uri(PublicBaseAddress, "api/v1/certificates/crl");
}
