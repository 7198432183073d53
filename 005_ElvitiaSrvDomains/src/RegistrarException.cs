namespace Elvitia.Srv.Domains;

/// <summary>
/// A registrar-side failure, with the registrar's own words preserved.
/// </summary>
public sealed class RegistrarException : Exception
{
    public RegistrarException(string provider, string message) : base(message)
    {
        Provider = provider;
    }

    public string Provider { get; }
}
