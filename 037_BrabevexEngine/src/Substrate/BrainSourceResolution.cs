namespace Brabevex.Engine.Substrate;

/// <summary>How the active brain source was chosen.</summary>
public enum BrainSourceResolution
{
    /// <summary>Named explicitly by the caller.</summary>
    Explicit = 0,
    /// <summary>Taken from an environment variable.</summary>
    EnvironmentVariable = 1,
    /// <summary>The host's default.</summary>
    HostDefault = 2,
}
