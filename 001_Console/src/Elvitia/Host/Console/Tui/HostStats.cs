namespace Elvitia.Host.Console.Tui
{
    public enum OrcAnimationState
    {
        Idle,
        Connected,
        Disconnected,
        Inferring,
        Error,
        Heartbeat,
        Thinking,
        ToolRun,
    }

    /// <summary>What the dashboard shows of the host on one tick.</summary>
    public class HostStats
    {
        public bool OrcConnected { get; init; }
        /// <summary>
        /// UTC; null until the first heartbeat has been sent.
        /// </summary>
        public DateTime? LastHeartbeatSent { get; init; }
        public int ActiveInferenceSessions { get; init; }
        /// <summary>
        /// Defaults to empty so the dashboard can read Count without a null check.
        /// </summary>
        public IReadOnlyList<string> LoadedModels { get; init; } = Array.Empty<string>();
    }
}
