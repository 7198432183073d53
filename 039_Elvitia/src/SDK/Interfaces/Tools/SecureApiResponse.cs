namespace Elvitia.SDK.Interfaces.Tools;

public class SecureApiResponse
{
    /// <summary>
    /// The numeric HTTP status code, e.g. 404.
    /// </summary>
    public int StatusCode { get; set; }
    public string Body { get; set; } = string.Empty;
}
