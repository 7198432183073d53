namespace AlnoVio.Execution;

public sealed partial class QueryEngine
{
    /// <summary>Runs <paramref name="run"/> on behalf of <paramref name="principal"/> (when named), so the
    /// schema and permission statements the database routes itself are checked against the caller's
    /// principal as well.</summary>
    internal T RunAs<T>(string? principal, Func<T> run)
    {
        var previous = _scopedPrincipal;
        _scopedPrincipal = principal ?? previous;
        try
        {
            return run();
        }
        finally
        {
            _scopedPrincipal = previous;
        }
    }
}
