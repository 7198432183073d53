using System.Threading.Channels;
using Elvitia.Host.Core.CommandServices.Interfaces;
using Elvitia.Host.Core.Services;
using Elvitia.Protos.V1;
using Microsoft.Extensions.Logging;

namespace Elvitia.Host.Core.CommandServices.Handlers;

/// <summary>
/// "PeerShardTransferRequest": the Orc asks this host to hand a shard to another host. The peer
/// service (Peers.proto) has no transfer call, so the request is checked and logged, not sent.
/// </summary>
public class PeerShardTransferCommandHandler : IHostCommandHandler
{
    private readonly ShardStorageService _shards;
    private readonly ILogger<PeerShardTransferCommandHandler> _logger;

    public PeerShardTransferCommandHandler(ShardStorageService shards, ILogger<PeerShardTransferCommandHandler> logger)
    {
        _shards = shards;
        _logger = logger;
    }

    public Task HandleAsync(Command command, ChannelWriter<Command> responseQueue, CancellationToken cancellationToken = default)
    {
        if (command.Name != "PeerShardTransferRequest") return Task.CompletedTask;

        var request = command.Payload.Unpack<PeerShardTransferRequest>();
        var path = _shards.GetShardPath(request.ShardId);
        if (path is null || !File.Exists(path))
            _logger.LogWarning("Shard {ShardId} is not held by this host.", request.ShardId);
        else
            _logger.LogWarning("Shard {ShardId} not sent to {Ip}:{Port}: the peer service has no transfer call.",
                request.ShardId, request.TargetHostIp, request.TargetHostPort);
        return Task.CompletedTask;
    }
}
