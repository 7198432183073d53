using System;

namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>Structural q-type id and confidence from <see cref="IQTypeClassifier"/>.</summary>
public sealed record QTypeIdResult(string QTypeId, double Confidence)
{
    /// <summary>True when the classifier could not assign a dyad q-type id.</summary>
    public bool IsUnknown =>
        string.Equals(QTypeId, "unknown", StringComparison.Ordinal)
        || string.Equals(QTypeId, "q/unknown", StringComparison.Ordinal);

    /// <summary>Canonical unknown result (IC-QA-11).</summary>
    public static QTypeIdResult Unknown(double confidence)
        => new("unknown", confidence < 0 ? 0.0 : confidence);
}
