using System.Net;

namespace Elvitia.Mail.Host;

/// <summary>The name announced in EHLO to remote mail servers.</summary>
internal static class OutboundHelo
{
    /// <summary>The first of the candidates that is a fully qualified domain name, else null.</summary>
    public static string? Choose(params string?[] candidates)
    {
        foreach (var candidate in candidates)
        {
            var name = candidate?.Trim().TrimEnd('.');
            if (!string.IsNullOrEmpty(name) && IsFqdn(name))
                return name.ToLowerInvariant();
        }
        return null;
    }

    public static string Describe(string? helo) => helo ?? "(none)";

    /// <summary>At least two labels of letters, digits and inner hyphens, at most 253 characters, not an IP literal.</summary>
    public static bool IsFqdn(string name)
    {
        if (name.Length > 253 || !name.Contains('.') || IPAddress.TryParse(name, out _))
            return false;
        foreach (var label in name.Split('.'))
        {
            if (label.Length is 0 or > 63 || label[0] == '-' || label[^1] == '-')
                return false;
            if (!label.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
                return false;
        }
        return true;
    }
}
