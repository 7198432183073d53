using Elvitia.Host.Core.Services.Interfaces;
using Elvitia.Protos.V1;
using Velopack;

namespace Elvitia.Host.Console.Services
{
    /// <summary>
    /// Host updates through Velopack. The release feed (a URL or a local folder of Velopack
    /// releases) is named by the ELVITIA_HOST_UPDATE_FEED environment variable; without it the
    /// host does not update. Updates apply only to a Velopack-installed host.
    /// </summary>
    public class VelopackUpdateService : IUpdateService
    {
        public const string FeedVariable = "ELVITIA_HOST_UPDATE_FEED";

        private readonly ISettingsService _settings;

        public VelopackUpdateService(ISettingsService settings)
        {
            _settings = settings;
        }

        public string Version =>
            typeof(VelopackUpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

        public void ShowVersionNumber() => System.Console.WriteLine($"Elvitia Host v{Version}");

        /// <summary>
        /// GPU runtimes (CUDA, Vulkan) are fetched by the host from the release server into
        /// <c>runtimes/</c> under the root folder. With the runtime already there, or a CPU runtime
        /// selected, there is nothing to fetch.
        /// </summary>
        public Task DownloadRuntimes()
        {
            var runtime = _settings.Settings.Model?.Runtime ?? BackendRuntimes.Auto;
            if (runtime is not (BackendRuntimes.Cuda or BackendRuntimes.Vulkan))
                return Task.CompletedTask;

            var folder = Path.Combine(_settings.GetRootFolder(), "runtimes", runtime.ToString().ToLowerInvariant());
            if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any())
                return Task.CompletedTask;

            System.Console.WriteLine($"The {runtime} runtime is not in {folder} and no runtime download server is reachable from this host; "
                + (_settings.Settings.Model?.AutoFallback == true ? "the backend falls back to its CPU runtime." : "models needing it will not load."));
            return Task.CompletedTask;
        }

        public async Task<bool> CheckAndApplyUpdateAsync(string channel, bool isService)
        {
            var feed = Environment.GetEnvironmentVariable(FeedVariable);
            if (string.IsNullOrWhiteSpace(feed))
            {
                System.Console.WriteLine($"No update feed set ({FeedVariable}); update on channel {channel} skipped.");
                return false;
            }

            var manager = new UpdateManager(feed, new UpdateOptions { ExplicitChannel = channel });
            if (!manager.IsInstalled)
            {
                System.Console.WriteLine("This host was not installed by Velopack; it cannot update itself.");
                return false;
            }

            var update = await manager.CheckForUpdatesAsync();
            if (update is null) return false;

            await manager.DownloadUpdatesAsync(update);
            if (isService)
                manager.ApplyUpdatesAndExit(update.TargetFullRelease); // the service manager starts it again
            else
                manager.ApplyUpdatesAndRestart(update.TargetFullRelease);
            return true;
        }
    }
}
