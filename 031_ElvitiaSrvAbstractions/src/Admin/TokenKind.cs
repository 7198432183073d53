namespace Elvitia.Srv.Abstractions.Admin;

/// <summary>What an API token is for.</summary>
public enum TokenKind
{
    /// <summary>Automation, e.g. deployment scripts.</summary>
    Automation,
    /// <summary>An agent acting on the cluster.</summary>
    Agent,
    /// <summary>Joining a node to the cluster.</summary>
    NodeJoin,
}
