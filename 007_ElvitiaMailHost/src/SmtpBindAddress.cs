using System.Net;

namespace Elvitia.Mail.Host;

/// <summary>Turns the --smtp-address text into the address the listener binds.</summary>
internal static class SmtpBindAddress
{
    public static IPAddress Resolve(string address)
    {
        var value = (address ?? "").Trim();
        if (value is "0.0.0.0" or "*") return IPAddress.Any;
        if (value == "::") return IPAddress.IPv6Any;
        if (value.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return IPAddress.Loopback;
        if (IPAddress.TryParse(value.Trim('[', ']'), out var ip)) return ip;
        throw new ArgumentException($"--smtp-address '{address}' is not an IP address.");
    }
}
