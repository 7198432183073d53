namespace AlnoVio.Sql.Types;

/// <summary>Result of checking whether a source type can be converted to a target type.</summary>
public enum CoercionResult
{
    /// <summary>The types are identical — no conversion needed.</summary>
    Identity,

    /// <summary>Widening numeric or equivalent — conversion is lossless and automatic.</summary>
    Implicit,

    /// <summary>Narrowing or cross-category — requires an explicit <c>CAST</c>.</summary>
    RequiresCast,

    /// <summary>Runtime-dependent — the conversion cannot be determined statically.</summary>
    RuntimeChecked,

    /// <summary>No valid conversion path exists.</summary>
    Impossible,
}
