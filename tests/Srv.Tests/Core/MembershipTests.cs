using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Abstractions.Nodes;
using Elvitia.Srv.Core.Balancing;
using Elvitia.Srv.Core.Membership;

namespace Srv.Tests.Core;

public class MembershipTests
{
    private static NodeJoinRequest Join(string? token) => new()
    {
        Name = "n", JoinToken = token, Endpoint = new Uri("http://127.0.0.1:7480"),
        Capacity = new NodeCapacity { ProcessorCount = 2, TotalMemoryBytes = 1 },
    };

    [Fact]
    public void JoinedNode_BecomesEligibleAfterHeartbeat_AndTheBalancerPicksIt()
    {
        var registry = new NodeRegistry();
        var joined = registry.Join(Join("secret"), "secret", configVersion: 3);
        Assert.True(joined.Accepted);
        // A node that has only joined is not eligible yet; it becomes eligible after its first
        // heartbeat.
        Assert.Empty(registry.Eligible);

        // The heartbeat reports config version 2 while the current version is 3, so the reply must
        // ask the node to refresh.
        var reply = registry.Heartbeat(new NodeHeartbeat { NodeId = joined.NodeId!, Load = NodeLoad.Idle, ConfigVersion = 2 }, 3);

        Assert.Equal(NodeCommandKind.RefreshConfig, reply.Commands.First().Kind);
        var balancer = new PowerOfTwoChoicesBalancer(new SharedRandomSource());
        Assert.True(balancer.TrySelect(registry.Eligible, "client".AsSpan(), "site", out var node));
        Assert.Equal(joined.NodeId, node.Id);
    }

    [Fact]
    public void Join_WithWrongToken_IsRefused_AndUnknownHeartbeatIsToldToRejoin()
    {
        var registry = new NodeRegistry();

        // A join token that differs from the expected one is refused.
        Assert.False(registry.Join(Join("guess"), "secret", 1).Accepted);
        // A heartbeat from an id the registry never accepted gets a single Rejoin command rather
        // than an error.
        var reply = registry.Heartbeat(new NodeHeartbeat { NodeId = "nobody", Load = NodeLoad.Idle, ConfigVersion = 1 }, 1);
        Assert.Equal(NodeCommandKind.Rejoin, Assert.Single(reply.Commands).Kind);
    }
}
