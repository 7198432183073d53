namespace Elvitia.Srv.Core.Balancing;

/// <summary>
/// <c>Random.Shared</c> behind the balancers' interface, which carries the one safety property a
/// caller-held generator does not: a shared generator always knows how to seed itself.
/// </summary>
public sealed class SharedRandomSource : IRandomSource
{
    /// <summary>
    /// Random.Shared is thread-safe. A negative bound throws, and zero returns zero.
    /// </summary>
    public int Next(int maxExclusive) => Random.Shared.Next(maxExclusive);
}
