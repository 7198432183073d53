namespace Elvitia.SDK.Interfaces.Tools;

/// <summary>An HTTP call that <see cref="ISecureApiService"/> makes with the user's credential added.</summary>
public class SecureApiRequest
{
    public string Method { get; set; } = "GET";
    public string Url { get; set; } = string.Empty;
    public Dictionary<string, string> Headers { get; set; } = new();
    public string? Body { get; set; }
}
