using Elvitia.Host.Core.Tools;
using Elvitia.Protos.V1;
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;

namespace Elvitia.Host.Console.RPCServices
{
    /// <summary>ToolsProto on the host: runs one of the host's tools (the SDK's ToolClient).</summary>
    [Authorize]
    public class ToolsRPC : ToolsProto.ToolsProtoBase
    {
        private readonly ToolService _tools;

        public ToolsRPC(ToolService tools)
        {
            _tools = tools;
        }

        public override Task<ExecuteToolResponse> Execute(ExecuteToolRequest request, ServerCallContext context)
        {
            return _tools.ExecuteAsync(request, context.CancellationToken);
        }
    }
}
