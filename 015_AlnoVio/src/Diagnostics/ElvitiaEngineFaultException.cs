namespace AlnoVio.Diagnostics;

/// <summary>An internal invariant of the engine did not hold: a bug, not a user error.</summary>
public sealed class ElvitiaEngineFaultException : InvalidOperationException
{
    public ElvitiaEngineFaultException(string message) : base(message) { }
}
