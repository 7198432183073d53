using Elvitia.SDK.Models;
using Elvitia.Zaltaria.V1;
using Grpc.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OrcStandIn;
using Zaltaria.Sso;

namespace Zaltaria.Tests.Sso;

// The SDK's Orc address is static; the host tests point it at their own Orc stand-in.
[Collection("ZaltariaHost")]
public class ZaltariaSsoTests
{
    // Answers ListNodes with the key and account headers it received.
    private sealed class DesktopProbe : ZaltariaDesktop.ZaltariaDesktopBase
    {
        /// <summary>
        /// The probe echoes the client key and account id headers back, so the test can see what
        /// metadata the desktop client attached.
        /// </summary>
        public override Task<ListNodesResponse> ListNodes(ListNodesRequest request, ServerCallContext context) =>
            Task.FromResult(new ListNodesResponse
            {
                Nodes = { new NodeInfo
                {
                    NodeId = context.RequestHeaders.GetValue("x-elvitia-client-key") ?? "",
                    DisplayName = context.RequestHeaders.GetValue("x-elvitia-account-id") ?? "",
                } },
            });
    }

    private static ServiceProvider Services(Dictionary<string, string?> settings)
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
        var services = new ServiceCollection().AddSingleton<IConfiguration>(config);
        services.AddZaltariaElvitiaSso(config);
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task SignIn_WithCodeFromOrcLog_PutsClientKeyOnDesktopCalls()
    {
        var log = new CodeLog();
        var data = Path.Combine(Path.GetTempPath(), "zaltaria-sso-" + Guid.NewGuid().ToString("N"));
        await using var orc = OrcStandInServer.Build(data, 0, l => l.AddProvider(log));
        orc.MapGrpcService<DesktopProbe>();
        await orc.StartAsync();
        var url = orc.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        using var sp = Services(new()
        {
            ["Elvitia:AppId"] = "zaltaria-app",
            ["Elvitia:OrcIpAddressOrDomain"] = "127.0.0.1",
            ["Elvitia:OrcPort"] = new Uri(url).Port.ToString(),
            ["Elvitia:OrcUseSSL"] = "false",
            ["Zaltaria:OrcGrpc"] = url,
        });
        var sso = sp.GetRequiredService<ElvitiaSsoService>();
        // Sign-in state lives in static SDK settings and can outlast other tests. Signing out
        // first starts from a known state.
        sso.SignOut();
        Assert.False(sso.IsSignedIn);

        await sso.SendCodeAsync("ada@example.test");
        await sso.SignInAsync("ada@example.test", log.LastCode!);

        Assert.True(sso.IsSignedIn);
        var session = sso.Current!;
        Assert.NotEmpty(session.UserId);
        // NodeId carries the client key header and DisplayName the account id header, both taken
        // from the call the client made.
        var node = (await sp.GetRequiredService<ZaltariaDesktopClientFactory>().Create().ListNodesAsync(new ListNodesRequest())).Nodes.Single();
        Assert.Equal(session.ClientKey, node.NodeId);
        Assert.Equal(session.AccountId, node.DisplayName);

        sso.SignOut();
        // Signing out must clear the static client key, not just the service's session.
        Assert.Null(ElvitiaStaticSettings.ClientKey);
        await orc.StopAsync();
        Directory.Delete(data, recursive: true);
    }

    [Fact]
    public async Task SignIn_WithoutAppId_FailsBeforeCallingOrc()
    {
        // The empty configuration has no AppId and no Orc is started. The failure must therefore
        // come before any network call.
        using var sp = Services(new());
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            sp.GetRequiredService<ElvitiaSsoService>().SignInAsync("ada@example.test", "123456"));
        Assert.Equal("Set Elvitia:AppId (ZALTARIA Orc app) before signing in.", ex.Message);
    }
}
