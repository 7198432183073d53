using System.Data.Common;

namespace AlnoVio.Server;

/// <summary>
/// The bounds one tool call runs under: a command timeout in seconds, a cap on the rows sent back
/// (0 = no cap), and the token that stops the call when the transport shuts down.
/// </summary>
public readonly record struct CallLimits(int Seconds, int MaxRows)
{
    /// <summary>Cancelled when the run serving this call stops.</summary>
    public CancellationToken Stopping { get; init; }

    /// <summary>Cancels <paramref name="command"/> when <see cref="Stopping"/> fires, until disposed.</summary>
    public IDisposable Watch(DbCommand command) => Stopping.Register(command.Cancel);
}
