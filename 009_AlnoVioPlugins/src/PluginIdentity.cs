/*
 * Resolves the keys and base URLs for three remote services: the LLM endpoint, Pelbero and Git.
 * Each value comes from an explicit argument, then an environment variable, then a built-in
 * default for the URLs. The class then builds each service's request headers as a JSON string. The
 * JSON is assembled by concatenation, so values pass through a hand-written escape step.
 */
namespace AlnoVio.Plugins;

public sealed class PluginIdentity
{
    public string? SecretKey { get; init; }
    public string? ClientKey { get; init; }
    public string? PelberoApiKey { get; init; }
    public string? GitToken { get; init; }

    public string LlmBaseUrl { get; init; } = "http://127.0.0.1:5000";
    public string PelberoBaseUrl { get; init; } = "https://assistant-api.example";
    public string GitBaseUrl { get; init; } = "https://code-host.example";

    /// <summary>
    /// Each setting takes a non-blank argument first and the named environment variable second,
    /// trimmed either way. The three URLs then fall back to the same defaults as their
    /// initializers, while the keys stay null.
    /// </summary>
    public static PluginIdentity From(
        string? secretKey = null,
        string? clientKey = null,
        string? pelberoApiKey = null,
        string? gitToken = null,
        string? llmBaseUrl = null,
        string? pelberoBaseUrl = null,
        string? gitBaseUrl = null) => new()
        {
            SecretKey = ResolveOption(secretKey, "ELVITIA_SECRET_KEY"),
            ClientKey = ResolveOption(clientKey, "ELVITIA_CLIENT_KEY"),
            PelberoApiKey = ResolveOption(pelberoApiKey, "PELBERO_API_KEY"),
            GitToken = ResolveOption(gitToken, "FENBETIX_TOKEN"),
            LlmBaseUrl = ResolveOption(llmBaseUrl, "ELVITIA_LLM_BASE_URL") ?? "http://127.0.0.1:5000",
            PelberoBaseUrl = ResolveOption(pelberoBaseUrl, "PELBERO_BASE_URL") ?? "https://assistant-api.example",
            GitBaseUrl = ResolveOption(gitBaseUrl, "FENBETIX_BASE_URL") ?? "https://code-host.example"
        };

    internal static string? ReadEnvVar(string name)
    {
        var env = System.Environment.GetEnvironmentVariable(name);
        // Blank or whitespace-only variables count as unset, so they never override a default.
        return string.IsNullOrWhiteSpace(env) ? null : env.Trim();
    }

    internal static string? ResolveOption(string? option, string envName) =>
        string.IsNullOrWhiteSpace(option) ? ReadEnvVar(envName) : option!.Trim();

    public string PelberoHeadersJson()
    {
        if (string.IsNullOrWhiteSpace(PelberoApiKey))
            return "{\"Accept\":\"application/json\"}";

        // The same key is sent twice, once as X-Api-Key and once as a Bearer token.
        return "{\"Accept\":\"application/json\",\"X-Api-Key\":\"" + Escape(PelberoApiKey) + "\",\"Authorization\":\"Bearer " + Escape(PelberoApiKey) + "\"}";
    }

    public string LlmHeadersJson()
    {
        // ClientKey takes precedence, and SecretKey is used only when ClientKey is null. The
        // chosen key fills both auth headers.
        var key = ClientKey ?? SecretKey;
        if (string.IsNullOrWhiteSpace(key))
            return "{\"Content-Type\":\"application/json\",\"Accept\":\"application/json\"}";

        return "{\"Content-Type\":\"application/json\",\"Accept\":\"application/json\",\"Authorization\":\"Bearer " + Escape(key) + "\",\"x-elvitia-client-key\":\"" + Escape(key) + "\"}";
    }

    public string GitHeadersJson()
    {
        if (string.IsNullOrWhiteSpace(GitToken))
            return "{\"Content-Type\":\"application/json\",\"Accept\":\"application/json\"}";

        return "{\"Content-Type\":\"application/json\",\"Accept\":\"application/json\",\"Authorization\":\"Bearer " + Escape(GitToken) + "\"}";
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslash added in front of a
    /// quote is not doubled again: the value a"b\ becomes a\"b\\.
    /// </summary>
    private static string Escape(string value) =>
        value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal);
}
