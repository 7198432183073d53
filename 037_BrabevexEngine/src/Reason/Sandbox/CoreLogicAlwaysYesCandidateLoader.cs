/*
 * Turns a candidate spec into a loaded candidate only when it is a Config candidate on the
 * always-Yes seam with no payload path. Every other spec gets a failure result carrying a short
 * code and a message. IsAlwaysYes then lets later code recognise such a loaded candidate by its
 * seam or its payload token.
 */
namespace Brabevex.Engine.Reason.Sandbox;

/// <summary>
/// Offline <see cref="ICoreLogicCandidateLoader"/>: realizes only the
/// allowlisted always-Yes payload on <see cref="CoreLogicCandidateKind.Config"/>
/// with seam <see cref="AlwaysYesSeamId"/>. Assembly candidates, unknown seams,
/// and disk paths are refused — this path never loads external code.
/// </summary>
public sealed class CoreLogicAlwaysYesCandidateLoader : ICoreLogicCandidateLoader
{
    public const string AlwaysYesSeamId = "sandbox.always_yes";
    public const string AlwaysYesPayloadToken = "always-yes";

    public CoreLogicLoadResult Load(CoreLogicCandidateSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);

        // Validate errors of type ArgumentException, including its subclasses, become an
        // invalid_spec failure; any other exception from Validate still propagates.
        try
        {
            spec.Validate();
        }
        catch (ArgumentException ex)
        {
            return CoreLogicLoadResult.Failure("invalid_spec", ex.Message);
        }

        // Assembly is tested before the general kind check so it gets its own failure code rather
        // than kind_not_supported.
        if (spec.Kind == CoreLogicCandidateKind.Assembly)
            return CoreLogicLoadResult.Failure(
                "assembly_not_supported",
                "assembly load is External/lab only; engine always-Yes loader is offline config/in-memory");

        if (spec.Kind != CoreLogicCandidateKind.Config)
            return CoreLogicLoadResult.Failure(
                "kind_not_supported",
                $"always-Yes loader accepts Config only; got {spec.Kind}");

        // The comparison is ordinal, so a seam that differs only in letter case is refused.
        if (!string.Equals(spec.SeamId, AlwaysYesSeamId, StringComparison.Ordinal))
            return CoreLogicLoadResult.Failure(
                "unknown_seam",
                $"seam '{spec.SeamId}' is not allowlisted (expected '{AlwaysYesSeamId}')");

        if (!string.IsNullOrWhiteSpace(spec.PayloadPath))
            return CoreLogicLoadResult.Failure(
                "payload_path_not_supported",
                "always-Yes loader is in-memory only; PayloadPath requires External/lab host");

        // A null, empty or whitespace blob falls back to the always-yes token, so a bare Config
        // spec still loads with a usable payload.
        var blob = string.IsNullOrWhiteSpace(spec.ConfigBlob) ? AlwaysYesPayloadToken : spec.ConfigBlob;
        return CoreLogicLoadResult.Success(new CoreLogicLoadedCandidate(
            spec.Id,
            spec.Kind,
            spec.Version,
            spec.SeamId,
            blob,
            spec.BaselineId));
    }

    /// <summary>True iff this candidate realizes the allowlisted always-Yes stub.</summary>
    public static bool IsAlwaysYes(CoreLogicLoadedCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // Either test alone is enough: a candidate on another seam still counts when its payload
        // token is exactly always-yes.
        if (string.Equals(candidate.SeamId, AlwaysYesSeamId, StringComparison.Ordinal))
            return true;
        return string.Equals(
            candidate.PayloadToken,
            AlwaysYesPayloadToken,
            StringComparison.Ordinal);
    }
}
