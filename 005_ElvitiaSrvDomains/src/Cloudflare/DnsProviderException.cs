namespace Elvitia.Srv.Domains.Cloudflare;

/// <summary>
/// A provider-side failure, with the provider's own words preserved.
/// </summary>
public sealed class DnsProviderException : Exception
{
    /// <summary>
    /// Provider is the key of the provider that failed; message stays verbatim.
    /// </summary>
    public DnsProviderException(string provider, string message) : base(message)
    {
        Provider = provider;
    }

    public string Provider { get; }
}
