namespace AlnoVio.Records;

/// <summary>
/// The seam through which a record encoder moves an oversized cell value out of the record and
/// returns an identity that replaces it. The encoders here only know the contract.
/// </summary>
public interface IPayloadOverflow
{
    /// <summary>
    /// The largest value that still travels inline: a value no longer than this is never handed
    /// to <see cref="Spill(ReadOnlySpan{byte}, Span{byte})"/>.
    /// </summary>
    int InlineLimit { get; }

    /// <summary>The byte size of the reference a spilled value is replaced with.</summary>
    int ReferenceSize { get; }

    /// <summary>Writes the value to the overflow store and writes its identity into <paramref name="reference"/>.</summary>
    void Spill(ReadOnlySpan<byte> payload, Span<byte> reference);

    /// <summary>
    /// Spills a value, handing the store the reference of the cell it replaces.
    /// The default forwards to the plain spill.
    /// </summary>
    void Spill(ReadOnlySpan<byte> payload, ReadOnlySpan<byte> previousReference, Span<byte> reference)
        => Spill(payload, reference);
}
