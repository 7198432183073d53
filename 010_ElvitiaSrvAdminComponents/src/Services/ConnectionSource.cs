using System.Threading;
using Elvitia.Srv.Sdk;

namespace Elvitia.Srv.Admin.Components.Services;

/// <summary>
/// The one place the control-plane address and session token live — memory first, the
/// platform vault to survive reloads.
/// </summary>
public sealed class ConnectionSource(IConnectionVault vault) : IConnectionSource
{
    private const string ServerKey = "srv.server";
    private const string TokenKey = "srv.token";

    public string? Server { get; private set; }
    public string? Token { get; private set; }

    /// <summary>
    /// Both values must be non-blank, and whitespace counts as missing. A saved server with a token
    /// of "  " is not connected.
    /// </summary>
    public bool IsConnected => !string.IsNullOrWhiteSpace(Server) && !string.IsNullOrWhiteSpace(Token);

    /// <inheritdoc/>
    public event Action? Changed;

    /// <summary>
    /// Loads the remembered endpoint from the vault, then raises <see cref="Changed"/>.
    /// </summary>
    public async Task LoadAsync()
    {
        // If either vault read throws, both values are cleared, so a half-loaded pair never counts
        // as connected. Changed fires on both paths.
        try
        {
            Server = await vault.GetAsync(ServerKey).ConfigureAwait(false);
            Token = await vault.GetAsync(TokenKey).ConfigureAwait(false);
        }
        catch (Exception)
        {
            Server = null;
            Token = null;
        }
        Changed?.Invoke();
    }

    public async Task<string?> ConnectAsync(string server, string token, CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(server, UriKind.Absolute, out var uri))
            throw new ArgumentException($"'{server}' is not a valid absolute URL.", nameof(server));

        // Verification runs before any state changes. A bad token or an unreachable server throws
        // from here and leaves the previous Server and Token in place.
        var displayName = await VerifyAsync(uri, token, cancellationToken).ConfigureAwait(false);

        Server = server;
        Token = token;

        try
        {
            await vault.SetAsync(ServerKey, server).ConfigureAwait(false);
            await vault.SetAsync(TokenKey, token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The endpoint is set in memory; losing persistence just means
            // the next page load won't have it.
        }

        // Fires whether or not the vault writes succeeded, because the in-memory values are
        // already current.
        Changed?.Invoke();
        return displayName;
    }

    public void Disconnect()
    {
        // Memory is cleared first, so IsConnected is false even if the vault removal throws.
        Server = null;
        Token = null;
        try
        {
            vault.Remove(ServerKey);
            vault.Remove(TokenKey);
        }
        catch (Exception)
        {
        }
        Changed?.Invoke();
    }

    /// <summary>Overridable so tests don't need a server. Production uses
    /// <see cref="SrvClient.WhoAmIAsync"/>.</summary>
    internal Func<Uri, string, CancellationToken, Task<string?>>? Verifier { get; set; }

    /// <summary>
    /// When Verifier is set it replaces the whole probe, and no SrvClient is built.
    /// </summary>
    private async Task<string?> VerifyAsync(Uri server, string token, CancellationToken cancellationToken)
    {
        if (Verifier is not null)
            return await Verifier(server, token, cancellationToken).ConfigureAwait(false);

        using var probe = new SrvClient(new SrvClientOptions { BaseAddress = server, Token = token });
        var principal = await probe.WhoAmIAsync(cancellationToken).ConfigureAwait(false);
        return principal.DisplayName;
    }
}
