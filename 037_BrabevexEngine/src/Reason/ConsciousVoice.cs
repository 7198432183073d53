using Brabevex.Engine.Language;

namespace Brabevex.Engine.Reason;

/// <summary>The CONSCIOUS VOICE: turn a merely-refusing answer into one that ACKNOWLEDGES the
/// capability gap. This module renders the user-facing acknowledgement in the
/// <see cref="ILanguage.CapabilityGapAcknowledgedSuffix"/> voice, and the in-language tool-build
/// offer in the <see cref="ILanguage.ToolBuildOfferTemplate"/> voice.</summary>
public static class ConsciousVoice
{
    /// <summary>The chat voice when the engine declined: strip the decline's closing period and join
    /// the acknowledgement suffix with ", but ". When the language has no suffix the decline is
    /// returned unchanged.</summary>
    public static string DeclineWithAcknowledgment(ILanguage language, string declineProse)
    {
        ArgumentNullException.ThrowIfNull(language);
        ArgumentException.ThrowIfNullOrEmpty(declineProse);
        var suffix = language.CapabilityGapAcknowledgedSuffix;
        if (string.IsNullOrWhiteSpace(suffix)) return declineProse;
        var t = declineProse.TrimEnd();
        if (t.EndsWith(".", StringComparison.Ordinal)) t = t[..^1].TrimEnd();
        return t + ", but " + suffix;
    }

    /// <summary>Append the acknowledgement ONLY when a gap was recorded
    /// (<paramref name="gapRecorded"/>); otherwise, or on blank prose, return the prose UNTOUCHED.
    /// Idempotent on a prose that already carries the suffix.</summary>
    public static string AppendGapAcknowledgment(ILanguage language, string prose, bool gapRecorded)
    {
        ArgumentNullException.ThrowIfNull(language);
        if (!gapRecorded || string.IsNullOrWhiteSpace(prose)) return prose;
        var suffix = language.CapabilityGapAcknowledgedSuffix;
        if (string.IsNullOrWhiteSpace(suffix)) return prose;
        // Idempotent — never stack the suffix on prose that already carries it.
        if (prose.Contains(suffix, StringComparison.Ordinal)) return prose;
        // Make sure the prose ends with "." so the result reads "<prose>. <suffix>".
        var t = prose.TrimEnd();
        if (!t.EndsWith(".", StringComparison.Ordinal)) t = t + ".";
        return t + " " + suffix;
    }

    /// <summary>When the reply also offers a BUILD: strip the decline's closing period and append the
    /// in-language offer filled with <paramref name="desiredEffect"/>. Without an offer template an
    /// English fallback offer is appended.</summary>
    public static string DeclineWithToolBuildOffer(ILanguage language, string declineProse, string desiredEffect)
    {
        ArgumentNullException.ThrowIfNull(language);
        ArgumentException.ThrowIfNullOrEmpty(declineProse);
        ArgumentException.ThrowIfNullOrEmpty(desiredEffect);

        var offer = language.ToolBuildOfferTemplate;
        if (offer.Length == 0)
            return declineProse.TrimEnd() + " I could try to build a small tool for it — want me to try?";

        var receipt = string.Format(System.Globalization.CultureInfo.InvariantCulture, offer, desiredEffect);
        var t = declineProse.TrimEnd();
        if (t.EndsWith(".", StringComparison.Ordinal)) t = t[..^1].TrimEnd();
        return t + ". " + receipt;
    }
}
