namespace Brabevex.Engine.Substrate;

/// <summary>
/// A record that a subject's facts were deliberately forgotten: how many facts were removed,
/// when, and how many times.
/// </summary>
public sealed record ForgetTombstone(string Subject, int FactsRemoved, long ForgottenUnixUtc, int Times);
