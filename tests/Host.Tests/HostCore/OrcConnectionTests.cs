using Elvitia.Host.Core.CommandServices.Containers;
using Elvitia.Host.Core.CommandServices.Handlers;
using Elvitia.Host.Core.Extensions;
using Elvitia.Host.Core.Services;
using Elvitia.Host.Core.Services.Interfaces;
using Elvitia.Protos.V1;
using Elvitia.SDK.Clients.V1.Orc;
using Elvitia.SDK.Models;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using OrcStandIn;

namespace Host.Tests.HostCore;

public class OrcConnectionTests
{
    [Fact]
    public async Task A_command_from_the_Orc_reaches_its_handler_and_the_reply_comes_back()
    {
        var (orc, secret) = await OrcStandInRun.StartAsync();
        await using var _ = orc;
        var settings = new MemorySettings(Directory.CreateTempSubdirectory("host").FullName);
        settings.Settings.Host.Name = "test-host";
        var services = new ServiceCollection()
            .AddLogging()
            .AddSingleton<ISettingsService>(settings)
            .AddElvitiaServices()
            .AddSingleton<SettingsRequestHandler>()
            .BuildServiceProvider();
        // The secret key goes on the process-wide static settings, not on MemorySettings.
        ElvitiaStaticSettings.SecretKey = secret.Key;

        var container = services.GetRequiredService<OrcContainer>();
        // This 30-second cap bounds every wait below, so a broken connection fails instead of
        // hanging.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // This is not awaited here. It runs until stop is cancelled and is awaited at the end so
        // its errors surface.
        var connection = container.StayConnectedToOrcAsync(stop.Token);
        var hub = orc.Services.GetRequiredService<OrcHostHub>();
        // The command is sent only once the host has registered with the hub.
        await hub.WaitForHostAsync(secret.AccountId, stop.Token);

        // The command name selects the handler. The reply is named after the response type.
        var reply = await hub.SendAsync(secret.AccountId, new Command
        {
            Name = "GetAllSettingsRequest",
            Payload = Any.Pack(new GetAllSettingsRequest()),
        }, stop.Token);

        Assert.Equal("GetAllSettingsResponse", reply.Name);
        Assert.Equal("test-host", reply.Payload.Unpack<GetAllSettingsResponse>().Settings.Host.Name);
        stop.Cancel();
        await connection;
    }

    [Fact]
    public async Task Marketplace_sync_writes_the_tools_version_marker_and_the_skill_file()
    {
        var (orc, secret) = await OrcStandInRun.StartAsync();
        await using var _ = orc;
        var keys = new HostClientKeyProvider();
        var auth = new AuthProto.AuthProtoClient(Grpc.Net.Client.GrpcChannel.ForAddress(ElvitiaStaticSettings.OrcUrl));
        // The secret key is traded for a client key, which the marketplace client sends with each
        // call.
        keys.SetClientKey((await auth.CreateClientKeyAsync(new CreateClientKeyRequest { SecretKey = secret.Key })).ClientKey);
        var marketplace = new MarketplaceClientFactory(keys).Create();

        async Task Buy(MarketplaceItemInfo item)
        {
            var created = (await marketplace.CreateMarketplaceItemAsync(new CreateMarketplaceItemRequest { Item = item })).Item;
            Assert.True((await marketplace.PurchaseMarketplaceItemAsync(new PurchaseMarketplaceItemRequest { AccountId = secret.AccountId, MarketplaceItemId = created.Id })).Success);
        }
        await Buy(new MarketplaceItemInfo { Name = "Disk Tool", ItemType = MarketplaceItemType.HostTool, Version = "1.2.0", PackageBlobUrl = "https://packages.example/disk.zip" });
        await Buy(new MarketplaceItemInfo { Name = "My Skill", ItemType = MarketplaceItemType.Skill, Version = "3" });

        var root = Directory.CreateTempSubdirectory("host").FullName;
        var sync = new MarketplaceToolSyncService(NullLogger<MarketplaceToolSyncService>.Instance, root);
        await sync.SyncAsync(secret.AccountId, new MarketplaceClientFactory(keys));

        // Exactly one marker named after the tool version (".version-1.2.0") must exist anywhere
        // under the tools folder.
        Assert.Single(Directory.GetFiles(Path.Combine(root, "elvitia-marketplace-tools"), ".version-1.2.0", SearchOption.AllDirectories));
        // The skill file name comes from the skill name, e.g. "My Skill" gives "my-skill.md", and
        // the version "3" appears quoted inside it.
        Assert.Contains("\"3\"", File.ReadAllText(Path.Combine(root, "elvitia-skills", "marketplace", "my-skill.md")));
        Assert.False(sync.NeedsResync);
    }
}
