namespace Zaltaria.Abstractions.Desktop;

/// <summary>Phase for discrete key events (press-and-release).</summary>
public enum KeyPhase
{
    /// <summary>Press (and keep until <see cref="Up"/>).</summary>
    Down,

    /// <summary>Release previously pressed modifier / key.</summary>
    Up,

    /// <summary>Press then release in one call.</summary>
    Press
}
