using System.Net;

namespace Elvitia.Mail.Smtp;

/// <summary>The real client named by a PROXY protocol preamble.</summary>
public readonly record struct ProxySource(IPAddress Address);
