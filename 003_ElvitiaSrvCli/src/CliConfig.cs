using System.Diagnostics.CodeAnalysis;

namespace Elvitia.Srv.Cli;

/// <summary>The saved login: which control plane to call and with which API token.</summary>
public sealed record CliConfig
{
    public string? Server { get; init; }
    public string? Token { get; init; }

    [MemberNotNullWhen(true, nameof(Server), nameof(Token))]
    public bool IsComplete => !string.IsNullOrWhiteSpace(Server) && !string.IsNullOrWhiteSpace(Token);
}
