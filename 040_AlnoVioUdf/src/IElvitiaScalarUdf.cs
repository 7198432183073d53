/*
 * Declares a function mapping an argument span to one ReturnType value.
 */
using AlnoVio.Values;

namespace AlnoVio.Udf;

public interface IElvitiaScalarUdf : IElvitiaUdf
{
    UdfType ReturnType { get; }
    ElvitiaValue Invoke(ReadOnlySpan<ElvitiaValue> arguments);
}
