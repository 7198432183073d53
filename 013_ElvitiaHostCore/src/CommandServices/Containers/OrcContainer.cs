using System.Threading.Channels;
using Elvitia.Host.Core.CommandServices.Handlers;
using Elvitia.Host.Core.CommandServices.Interfaces;
using Elvitia.Host.Core.Services;
using Elvitia.Host.Core.Services.Interfaces;
using Elvitia.Protos.V1;
using Elvitia.SDK.Clients.V1.Orc;
using Elvitia.SDK.Models;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Elvitia.Host.Core.CommandServices.Containers;

/// <summary>
/// The host's connection to the Orc: makes the host client key from the secret key, keeps the
/// command stream (HostsProto.Connect) open with back-off between attempts, hands every command
/// that arrives to the registered command handlers and sends their replies back.
/// </summary>
public class OrcContainer
{
    /// <summary>The handler types a host may register; each ignores commands it does not know.</summary>
    private static readonly Type[] HandlerTypes =
    {
        typeof(ConnectRequestCommandHandler), typeof(SettingsRequestHandler), typeof(InferenceRequestCommandHandler),
        typeof(RequiredUpdateCommandHandler), typeof(OrcRequestCommandHandler), typeof(VectorDbCommandHandler),
        typeof(PeerShardTransferCommandHandler), typeof(ToolExecutionCommandHandler), typeof(DownloadModelCommandHandler),
        typeof(RemoveModelCommandHandler), typeof(PipelineStageCommandHandler),
    };

    private static readonly TimeSpan MaxBackOff = TimeSpan.FromMinutes(1);

    private readonly IServiceProvider _services;
    private readonly HostClientKeyProvider _keys;
    private readonly ILogger _logger;
    private CancellationTokenSource? _current;
    private ChannelWriter<Command>? _outgoing;

    public OrcContainer(IServiceProvider services, HostClientKeyProvider keys, ILoggerFactory loggerFactory)
    {
        _services = services;
        _keys = keys;
        _logger = loggerFactory.CreateLogger("OrcContainer");
    }

    public bool IsConnected { get; private set; }

    /// <summary>
    /// Asks the Orc for a client key for this host's secret key and keeps it in the
    /// <see cref="HostClientKeyProvider"/>. A failure is logged and leaves the host without a key.
    /// </summary>
    public async Task CreateHostClientKey(IServiceProvider services)
    {
        var secret = ElvitiaStaticSettings.SecretKey;
        if (string.IsNullOrWhiteSpace(secret))
            secret = services.GetService<ISettingsService>()?.Settings.Host?.SecretKey;
        if (string.IsNullOrWhiteSpace(secret))
        {
            _logger.LogError("No host secret key; cannot get a client key from the Orc.");
            return;
        }

        try
        {
            var auth = new AuthClientFactory(_keys).Create();
            var response = await auth.CreateClientKeyAsync(new CreateClientKeyRequest { SecretKey = secret });
            _keys.SetClientKey(response.ClientKey);
            _logger.LogInformation("Host client key created.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Creating the host client key failed.");
        }
    }

    /// <summary>Keeps the command stream open until <paramref name="cancellationToken"/> fires.</summary>
    public async Task StayConnectedToOrcAsync(CancellationToken cancellationToken)
    {
        var failures = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_keys.GetClientKey()))
                    await CreateHostClientKey(_services);
                await ConnectOnceAsync(cancellationToken);
                failures = 0;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                if (ex is RpcException { StatusCode: StatusCode.Unauthenticated or StatusCode.PermissionDenied })
                    _keys.SetClientKey(null);
                _logger.LogWarning("Connection to Orc lost: {Message}", ex.GetBaseException().Message);
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                // The host is stopping.
            }
            IsConnected = false;
            if (cancellationToken.IsCancellationRequested) break;

            failures++;
            var delay = BackOff(failures);
            _logger.LogInformation("Reconnecting to Orc in {Delay}.", delay);
            try { await Task.Delay(delay, cancellationToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Queues a command the host itself sends (e.g. a heartbeat); false when no stream is open.</summary>
    public bool TrySend(Command command) => _outgoing?.TryWrite(command) == true;

    /// <summary>Drops the current stream, so the loop connects again (to the address now in the settings).</summary>
    public void Reconnect() => _current?.Cancel();

    /// <summary>1 s, 2 s, 4 s, … capped at one minute.</summary>
    public static TimeSpan BackOff(int failures) =>
        TimeSpan.FromSeconds(Math.Min(MaxBackOff.TotalSeconds, Math.Pow(2, Math.Max(0, failures - 1))));

    /// <summary>One stream, from the Orc accepting it until it ends.</summary>
    private async Task ConnectOnceAsync(CancellationToken cancellationToken)
    {
        using var current = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _current = current;
        var client = new HostsProto.HostsProtoClient(OrcConnection.Create(_keys));
        using var call = client.Connect(cancellationToken: current.Token);
        await call.ResponseHeadersAsync;
        IsConnected = true;
        _logger.LogInformation("Connected to Orc at {Url}.", ElvitiaStaticSettings.OrcUrl);

        var replies = Channel.CreateUnbounded<Command>();
        _outgoing = replies.Writer;
        var sender = Task.Run(async () =>
        {
            await foreach (var reply in replies.Reader.ReadAllAsync(current.Token))
                await call.RequestStream.WriteAsync(reply, current.Token);
        }, current.Token);

        var handlers = HandlerTypes
            .Select(t => _services.GetService(t))
            .OfType<IHostCommandHandler>()
            .ToList();

        try
        {
            await foreach (var command in call.ResponseStream.ReadAllAsync(current.Token))
            {
                foreach (var handler in handlers)
                    _ = DispatchAsync(handler, command, replies.Writer, current.Token);
            }
        }
        catch (RpcException) when (current.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // Reconnect() ended this stream.
        }
        finally
        {
            _outgoing = null;
            replies.Writer.TryComplete();
            current.Cancel();
            try { await sender; } catch (OperationCanceledException) { } catch (RpcException) { }
            _current = null;
        }
    }

    private async Task DispatchAsync(IHostCommandHandler handler, Command command, ChannelWriter<Command> replies, CancellationToken cancellationToken)
    {
        try
        {
            await handler.HandleAsync(command, replies, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Handler} failed on {Command}.", handler.GetType().Name, command.Name);
        }
    }
}
