using AlnoVio.Values;

namespace AlnoVio.Udf;

/// <summary>
/// HasDefault records whether a default exists, so a default equal to default(ElvitiaValue) stays
/// distinct.
/// </summary>
public readonly record struct UdfParameter(
    string Name,
    UdfType Type,
    bool HasDefault = false,
    ElvitiaValue DefaultValue = default);
