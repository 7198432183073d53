using AlnoVio.Values;

namespace AlnoVio.Udf;

/// <summary>
/// Common base for scalar and table-valued functions.
/// </summary>
public interface IElvitiaUdf
{
    string Name { get; }
    IReadOnlyList<UdfParameter> Parameters { get; }

    /// <summary>
    /// If true, the function is guaranteed to produce the same output for the same inputs.
    /// </summary>
    bool IsDeterministic { get; }
}
