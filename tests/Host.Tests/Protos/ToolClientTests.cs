using System.Net;
using Elvitia.Protos.V1;
using Elvitia.SDK.Clients.V1.Host;
using Grpc.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;

namespace Host.Tests.Protos;

public class ToolClientTests
{
    private sealed class EchoTools : ToolsProto.ToolsProtoBase
    {
        /// <summary>
        /// The output has the form "toolId:name=value,..." so the assertion can see the parameters
        /// arrived.
        /// </summary>
        public override Task<ExecuteToolResponse> Execute(ExecuteToolRequest request, ServerCallContext context) =>
            Task.FromResult(new ExecuteToolResponse
            {
                Success = true,
                Output = request.ToolId + ":" + string.Join(",", request.Parameters.Select(p => p.Name + "=" + p.Value)),
            });
    }

    [Fact]
    public async Task ToolClient_executes_a_tool_on_a_host_over_h2c()
    {
        var builder = WebApplication.CreateBuilder();
        // HTTP/2 with no TLS (h2c) is needed for a gRPC client on a plain http address.
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.Protocols = HttpProtocols.Http2));
        builder.Services.AddGrpc();
        await using var app = builder.Build();
        app.MapGrpcService<EchoTools>();
        await app.StartAsync();
        // Port 0 lets the OS choose; the port actually bound is read back after start.
        var port = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()).Port;

        var request = new ExecuteToolRequest { ToolId = "echo", SessionId = "s1" };
        request.Parameters.Add(new ToolParam { Name = "text", Value = "hi" });
        var response = await new ToolClient("127.0.0.1", port).ExecuteToolAsync(request);

        Assert.True(response.Success);
        Assert.Equal("echo:text=hi", response.Output);
        await app.StopAsync();
    }
}
