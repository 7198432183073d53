namespace Elvitia.Srv.Abstractions.Nodes;

/// <summary>The role a node plays in a cluster.</summary>
public enum NodeRole
{
    /// <summary>A cluster lead: coordinates the nodes it adopted.</summary>
    Lead,
    /// <summary>A node following its lead.</summary>
    Node,
    /// <summary>Single-node mode.</summary>
    Solo,
}
