/*
 * Calls the tool service on one host over a plain-http channel, on port 4242 unless another port
 * is given.
 */
using Elvitia.Protos.V1;
using Grpc.Net.Client;
using System;
using System.Threading.Tasks;

namespace Elvitia.SDK.Clients.V1.Host;

public class ToolClient : ToolsProto.ToolsProtoClient
{
    public ToolClient(string hostIpAddress, int port = 4242) : base(GrpcChannel.ForAddress($"http://{hostIpAddress}:{port}"))
    {
    }

    /// <summary>
    /// Executes a tool.
    /// </summary>
    public async Task<ExecuteToolResponse> ExecuteToolAsync(ExecuteToolRequest request, System.Threading.CancellationToken cancellationToken = default)
    {
        // Awaiting the unary call yields its response, and a failed call surfaces here as an
        // RpcException.
        return await ExecuteAsync(request, cancellationToken: cancellationToken);
    }
}
