using Elvitia.Host.Core.CommandServices.Containers;
using Elvitia.Host.Core.Services;
using Elvitia.Host.Core.Services.Interfaces;
using Elvitia.Protos.V1;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Hosting;

namespace Elvitia.Host.Console.Background
{
    /// <summary>
    /// While the host is connected to the Orc, sends a "HeartbeatRequest" command on the command
    /// stream every <see cref="Interval"/>: the host's settings and its loaded models.
    /// </summary>
    public class HeartbeatBackgroundService : BackgroundService
    {
        public static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

        private readonly OrcContainer _orc;
        private readonly ISettingsService _settings;
        private readonly ModelService _models;
        private readonly ILogger<HeartbeatBackgroundService> _logger;

        public HeartbeatBackgroundService(OrcContainer orc, ISettingsService settings, ModelService models, ILogger<HeartbeatBackgroundService> logger)
        {
            _orc = orc;
            _settings = settings;
            _models = models;
            _logger = logger;
        }

        public DateTime? LastHeartbeatSent { get; private set; }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            using var timer = new PeriodicTimer(Interval);
            try
            {
                while (await timer.WaitForNextTickAsync(stoppingToken))
                    SendHeartbeat();
            }
            catch (OperationCanceledException)
            {
                // The host is stopping.
            }
        }

        /// <summary>True when the heartbeat was queued on an open stream.</summary>
        public bool SendHeartbeat()
        {
            if (!_orc.IsConnected) return false;

            var request = new HeartbeatRequest { Settings = _settings.Settings };
            LoadedModelHeartbeat.Populate(request, _models.LocalModels);
            if (!_orc.TrySend(new Command { Name = "HeartbeatRequest", Payload = Any.Pack(request) }))
                return false;

            LastHeartbeatSent = DateTime.UtcNow;
            _logger.LogDebug("Heartbeat sent with {Count} loaded models.", request.LoadedModels.Models.Count);
            return true;
        }
    }
}
