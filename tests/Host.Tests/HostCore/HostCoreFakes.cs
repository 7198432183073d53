using Elvitia.Host.Core.Services.Interfaces;
using Elvitia.Inference.Interfaces;
using Elvitia.Protos.V1;
using Elvitia.SDK.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using OrcStandIn;

// The SDK's Orc address lives in static ElvitiaStaticSettings; tests that start their own Orc
// stand-in must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Host.Tests.HostCore;

internal sealed class MemorySettings(string root) : ISettingsService
{
    public Settings Settings { get; set; } = new() { Host = new HostSettings(), Model = new ModelSettings() };
    public int Saves { get; private set; }
    public Task LoadAsync() => Task.CompletedTask;
    public Task SaveAsync() { Saves++; return Task.CompletedTask; }
    public string GetRootFolder() => root;
}

internal sealed class LoadedHandle(bool loaded = true) : IModelHandle
{
    public string ModelId => "m";
    public string FilePath => "";
    public bool IsLoaded => loaded;
    public void Dispose() { }
}

internal static class OrcStandInRun
{
    /// <summary>A started stand-in with the SDK pointed at it, and a new host secret key.</summary>
    public static async Task<(WebApplication Orc, OrcStore.SecretKeyRecord Secret)> StartAsync()
    {
        var orc = OrcStandInServer.Build(Directory.CreateTempSubdirectory("orc-standin").FullName, 0);
        await orc.StartAsync();
        var port = new Uri(orc.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()).Port;
        ElvitiaStaticSettings.OrcIpAddressOrDomain = "127.0.0.1";
        ElvitiaStaticSettings.OrcPort = port;
        ElvitiaStaticSettings.OrcUseSSL = false;
        return (orc, orc.Services.GetRequiredService<OrcStore>().AddSecretKey("host"));
    }
}
