using Elvitia.Srv.Domains;
using Elvitia.Srv.Domains.GoDaddy;
using Microsoft.Extensions.Logging.Abstractions;

namespace Srv.Tests.Domains;

public class GoDaddyRegistrarTests
{
    [Fact]
    public async Task CheckAvailability_AgainstTheApi_AndRefusesWithoutCredentials()
    {
        using var api = new LoopbackApi((request, _) => request.Url!.AbsolutePath == "/v1/domains/available"
            ? (200, """{"available":true,"domain":"shop.test","price":11990000,"currency":"USD","period":1}""")
            : (404, "{}"));
        var secrets = new Dictionary<string, string> { ["godaddy/api-key"] = "k", ["godaddy/api-secret"] = "s" };
        var registrar = new GoDaddyRegistrar(api.Client(), LoopbackApi.StoreWithSecrets(secrets), NullLogger<GoDaddyRegistrar>.Instance);

        // The mixed-case domain must be sent lowercased; the query string is checked below.
        var availability = await registrar.CheckAsync("Shop.test");

        Assert.True(availability.Available);
        // The API price 11990000 becomes 1199 minor units, i.e. divided by 10000.
        Assert.Equal(1199, availability.PriceMinorUnits);
        // The key and the secret are joined as "sso-key key:secret".
        Assert.Equal("sso-key k:s", api.Requests.Single().Auth);
        Assert.Equal("/v1/domains/available?domain=shop.test", api.Requests.Single().PathAndQuery);

        var unconfigured = new GoDaddyRegistrar(api.Client(), LoopbackApi.StoreWithSecrets([]), NullLogger<GoDaddyRegistrar>.Instance);
        // Without the key and secret entries, CheckAsync throws before any lookup is answered.
        await Assert.ThrowsAsync<RegistrarException>(() => unconfigured.CheckAsync("shop.test"));
    }
}
