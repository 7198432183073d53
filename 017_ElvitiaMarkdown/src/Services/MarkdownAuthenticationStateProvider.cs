/*
 * Turns ElvitiaAuthStore data into Blazor authentication state: without a valid key the user is
 * anonymous, otherwise claims come from the store's name and account id. NotifyChanged recomputes
 * and broadcasts that state after the store changes.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;

namespace Elvitia.Markdown.Services;

public sealed class MarkdownAuthenticationStateProvider : AuthenticationStateProvider
{
    private readonly ElvitiaAuthStore _store;

    public MarkdownAuthenticationStateProvider(ElvitiaAuthStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
    }

    public override Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        if (!_store.HasValidKey)
        {
            return Task.FromResult(new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity())));
        }

        // Falls back from user name to account id to a fixed label, so the Name claim is never
        // blank.
        var name = !string.IsNullOrWhiteSpace(_store.UserName)
            ? _store.UserName
            : !string.IsNullOrWhiteSpace(_store.AccountId)
                ? _store.AccountId
                : "signed-in";
        var claims = new List<Claim>
        {
            new(ClaimTypes.Name, name)
        };
        if (!string.IsNullOrWhiteSpace(_store.AccountId))
        {
            claims.Add(new Claim(ClaimTypes.NameIdentifier, _store.AccountId));
        }

        // A non-empty authentication type makes IsAuthenticated true, unlike the typeless
        // anonymous identity above.
        var identity = new ClaimsIdentity(claims, "MauiElvitia");
        return Task.FromResult(new AuthenticationState(new ClaimsPrincipal(identity)));
    }

    public void NotifyChanged()
    {
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
    }
}
