/*
 * Declares a table-valued function: Execute takes arguments and emits rows, described by
 * ReturnColumns, through a UdfRowSink delegate.
 */
using AlnoVio.Values;

namespace AlnoVio.Udf;

public delegate bool UdfRowSink(ReadOnlySpan<ElvitiaValue> values);

public readonly record struct UdfColumn(string Name, UdfType Type);

public interface IElvitiaTableValuedUdf : IElvitiaUdf
{
    IReadOnlyList<UdfColumn> ReturnColumns { get; }
    void Execute(ReadOnlySpan<ElvitiaValue> arguments, UdfRowSink sink);
}
