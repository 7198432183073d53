// Stand-in for the Orc sign-in/orchestrator service (an outside server): the hosts' command
// stream. A host opens HostsProto.Connect with its client key; OrcHostHub.SendAsync pushes a
// command to that host (by the account of its secret key) and returns the host's first reply, or
// hands every reply to a callback.
using System.Collections.Concurrent;
using System.Threading.Channels;
using Elvitia.Protos.V1;
using Grpc.Core;

namespace OrcStandIn;

public sealed class OrcHostHub
{
    private sealed class Connection
    {
        public Channel<Command> Outgoing { get; } = Channel.CreateUnbounded<Command>();
        public ConcurrentDictionary<string, Action<Command>> Pending { get; } = new();
    }

    private readonly ConcurrentDictionary<string, Connection> _hosts = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource> _connected = new();

    /// <summary>Completes once a host of this account has its stream open.</summary>
    public Task WaitForHostAsync(string hostAccountId, CancellationToken ct) =>
        _connected.GetOrAdd(hostAccountId, _ => new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)).Task.WaitAsync(ct);

    /// <summary>Sends the command (a RequestId is set when it has none) and waits for the reply carrying that id.</summary>
    public async Task<Command> SendAsync(string hostAccountId, Command command, CancellationToken ct)
    {
        var reply = new TaskCompletionSource<Command>(TaskCreationOptions.RunContinuationsAsynchronously);
        await SendAsync(hostAccountId, command, c => reply.TrySetResult(c), ct);
        try { return await reply.Task.WaitAsync(ct); }
        finally { if (_hosts.TryGetValue(hostAccountId, out var connection)) connection.Pending.TryRemove(command.RequestId, out _); }
    }

    /// <summary>Sends the command (a RequestId is set when it has none); every reply carrying that id goes to <paramref name="onReply"/> while the host stays connected.</summary>
    public async Task SendAsync(string hostAccountId, Command command, Action<Command> onReply, CancellationToken ct)
    {
        if (!_hosts.TryGetValue(hostAccountId, out var connection))
            throw new InvalidOperationException($"Host {hostAccountId} is not connected.");
        if (string.IsNullOrEmpty(command.RequestId))
            command.RequestId = Guid.NewGuid().ToString("N");

        connection.Pending[command.RequestId] = onReply;
        await connection.Outgoing.Writer.WriteAsync(command, ct);
    }

    internal async Task ServeAsync(string hostAccountId, IAsyncStreamReader<Command> incoming, IServerStreamWriter<Command> outgoing, ILogger logger, CancellationToken ct)
    {
        var connection = new Connection();
        _hosts[hostAccountId] = connection;
        _connected.GetOrAdd(hostAccountId, _ => new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult();
        var sender = Task.Run(async () =>
        {
            await foreach (var command in connection.Outgoing.Reader.ReadAllAsync(ct))
                await outgoing.WriteAsync(command, ct);
        }, ct);

        try
        {
            await foreach (var command in incoming.ReadAllAsync(ct))
            {
                if (!string.IsNullOrEmpty(command.RequestId) && connection.Pending.TryGetValue(command.RequestId, out var onReply))
                    onReply(command);
                else
                    logger.LogInformation("Host {Host}: {Command}", hostAccountId, command.Name);
            }
        }
        finally
        {
            _hosts.TryRemove(hostAccountId, out _);
            _connected.TryRemove(hostAccountId, out _);
            connection.Outgoing.Writer.TryComplete();
            try { await sender; } catch (OperationCanceledException) { }
        }
    }
}

public sealed class OrcHostService(OrcStore store, OrcHostHub hub, ILogger<OrcHostService> logger) : HostsProto.HostsProtoBase
{
    public override async Task Connect(IAsyncStreamReader<Command> requestStream, IServerStreamWriter<Command> responseStream, ServerCallContext context)
    {
        var key = store.FindClientKey(context.RequestHeaders.GetValue("x-elvitia-client-key"));
        // Host keys are the ones made from a secret key (no user behind them).
        if (key is null || key.UserId is not null)
            throw new RpcException(new Status(StatusCode.Unauthenticated, "A host client key is required."));

        await context.WriteResponseHeadersAsync(new Metadata());
        logger.LogInformation("Host {Host} connected.", key.AccountId);
        await hub.ServeAsync(key.AccountId, requestStream, responseStream, logger, context.CancellationToken);
        logger.LogInformation("Host {Host} disconnected.", key.AccountId);
    }
}
