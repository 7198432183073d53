using System.Threading.Channels;
using Elvitia.Host.Core.CommandServices.Interfaces;
using Elvitia.Host.Core.Services;
using Elvitia.Protos.V1;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;

namespace Elvitia.Host.Core.CommandServices.Handlers;

/// <summary>
/// Create / Send / Close / Stats of inferences over the <see cref="InferenceService"/>. A send
/// streams one "SendInferenceResponse" per chunk; a failure is one response of type Error.
/// </summary>
public class InferenceRequestCommandHandler : IHostCommandHandler
{
    private readonly InferenceService _inference;
    private readonly ILogger<InferenceRequestCommandHandler> _logger;

    public InferenceRequestCommandHandler(InferenceService inference, ILogger<InferenceRequestCommandHandler> logger)
    {
        _inference = inference;
        _logger = logger;
    }

    public async Task HandleAsync(Command command, ChannelWriter<Command> responseQueue, CancellationToken cancellationToken = default)
    {
        switch (command.Name)
        {
            case "CreateInferenceRequest":
            {
                // The payload is unpacked before the try, so a payload of another type throws out
                // of HandleAsync instead of becoming an Error reply.
                var request = command.Payload.Unpack<CreateInferenceRequest>();
                try
                {
                    Reply(responseQueue, command, "CreateInferenceResponse", await _inference.CreateAsync(request));
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Create inference failed.");
                    // A failed create is answered as "SendInferenceResponse" of type Error, not as
                    // "CreateInferenceResponse", and carries no inference id because none was
                    // made.
                    Reply(responseQueue, command, "SendInferenceResponse", new SendInferenceResponse
                    {
                        SessionId = request.SessionId,
                        Type = InferenceResponseTypes.Error,
                        Content = ex.GetBaseException().Message,
                    });
                }
                break;
            }

            case "SendInferenceRequest":
            {
                var request = command.Payload.Unpack<SendInferenceRequest>();
                try
                {
                    // Each chunk is queued as it arrives. A failure midway leaves the earlier
                    // chunks sent and is followed by one Error response. A cancelled send lands in
                    // the catch and is answered the same way.
                    await foreach (var chunk in _inference.SendAsync(request, cancellationToken))
                        Reply(responseQueue, command, "SendInferenceResponse", chunk);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Inference {InferenceId} failed.", request.InferenceId);
                    Reply(responseQueue, command, "SendInferenceResponse", new SendInferenceResponse
                    {
                        SessionId = request.SessionId,
                        InferenceId = request.InferenceId,
                        Type = InferenceResponseTypes.Error,
                        Content = ex.GetBaseException().Message,
                    });
                }
                break;
            }

            case "CloseInferenceRequest":
                Reply(responseQueue, command, "CloseInferenceResponse",
                    _inference.Close(command.Payload.Unpack<CloseInferenceRequest>()));
                break;

            case "InferenceStatsRequest":
                Reply(responseQueue, command, "InferenceStatsResponse",
                    _inference.GetStats(command.Payload.Unpack<InferenceStatsRequest>()));
                break;
        }
    }

    /// <summary>
    /// Every reply copies the command's SessionId and RequestId so the Orc can match it to its
    /// request.
    /// </summary>
    private static void Reply(ChannelWriter<Command> queue, Command command, string name, IMessage payload) =>
        queue.TryWrite(new Command { Name = name, SessionId = command.SessionId, RequestId = command.RequestId, Payload = Any.Pack(payload) });
}
