using Elvitia.Protos.V1;
using Elvitia.SDK.Clients.V1.Orc;
using Elvitia.SDK.Interfaces.Authentication;
using Elvitia.SDK.Models;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OrcStandIn;

namespace Host.Tests.Sdk;

public class OrcSignInTests
{
    /// <summary>
    /// This hands out the signed-in key, so the next calls run as that user.
    /// </summary>
    private sealed class FixedKey(string key) : IClientKeyProvider
    {
        public string? GetClientKey() => key;
    }

    [Fact]
    public async Task Code_from_the_log_signs_in_and_its_key_reads_the_user()
    {
        var log = new CodeLog();
        var data = Path.Combine(Path.GetTempPath(), "orc-standin-" + Guid.NewGuid().ToString("N"));
        await using var orc = OrcStandInServer.Build(data, 0, l => l.AddProvider(log));
        await orc.StartAsync();
        var port = new Uri(orc.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()).Port;
        ElvitiaStaticSettings.LoadFromConfiguration(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Elvitia:OrcIpAddressOrDomain"] = "127.0.0.1",
            ["Elvitia:OrcPort"] = port.ToString(),
            ["Elvitia:OrcUseSSL"] = "false",
        }).Build());

        var auth = new AuthClientFactory().Create();
        Assert.True((await auth.SendAuthCodeAsync(new SendAuthCodeRequest { EmailOrPhone = "ada@example.test" })).Success);
        var code = log.LastCode!;

        // This picks a code that surely differs from the real one.
        var wrong = await auth.ValidateAuthCodeAsync(new ValidateAuthCodeRequest { EmailOrPhone = "ada@example.test", AuthCode = code == "000000" ? "000001" : "000000" });
        Assert.False(wrong.Success);
        // A failed check returns an empty string, not null, as protobuf strings default to empty.
        Assert.Empty(wrong.ClientKey);

        // The AppId given at sign-in is carried by the key and read back by GetIssuingAppId.
        var signedIn = await auth.ValidateAuthCodeAsync(new ValidateAuthCodeRequest { EmailOrPhone = "ada@example.test", AuthCode = code, AppId = "app-1" });
        Assert.True(signedIn.Success);

        var me = await new AuthClientFactory(new FixedKey(signedIn.ClientKey)).Create().GetAuthenticatedUserAsync();
        Assert.Equal("ada@example.test", me.User.EmailAddress);
        Assert.Equal(signedIn.AccountId, me.AccountId);
        Assert.Equal("app-1", me.GetIssuingAppId());
        await orc.StopAsync();
        Directory.Delete(data, recursive: true);
    }
}
