/*
 * Accepts only in-memory Config candidates on the one allowlisted seam and turns every other spec
 * into a failure result rather than an exception. The checks run in a fixed order, so a spec with
 * several faults reports only the first one met.
 */
namespace Brabevex.Engine.Reason.Sandbox;

public sealed class CoreLogicNoOpCandidateLoader : ICoreLogicCandidateLoader
{
    public const string NoOpSeamId = "sandbox.noop";
    public const string DefaultPayloadToken = "noop";

    public CoreLogicLoadResult Load(CoreLogicCandidateSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Validation exceptions become an invalid_spec failure; only a null spec itself throws.
        try
        {
            spec.Validate();
        }
        catch (ArgumentException ex)
        {
            return CoreLogicLoadResult.Failure("invalid_spec", ex.Message);
        }

        // Assembly is tested before the general kind check so that it gets its own status.
        if (spec.Kind == CoreLogicCandidateKind.Assembly)
        {
            return CoreLogicLoadResult.Failure(
                "assembly_not_supported",
                "assembly load is External/lab only; engine no-op loader is offline config/in-memory");
        }

        if (spec.Kind != CoreLogicCandidateKind.Config)
        {
            return CoreLogicLoadResult.Failure(
                "kind_not_supported",
                $"no-op loader accepts Config only; got {spec.Kind}");
        }

        // The match is ordinal, so "Sandbox.Noop" is rejected as unknown_seam.
        if (!string.Equals(spec.SeamId, NoOpSeamId, StringComparison.Ordinal))
        {
            return CoreLogicLoadResult.Failure(
                "unknown_seam",
                $"seam '{spec.SeamId}' is not allowlisted (expected '{NoOpSeamId}')");
        }

        if (!string.IsNullOrWhiteSpace(spec.PayloadPath))
        {
            return CoreLogicLoadResult.Failure(
                "payload_path_not_supported",
                "no-op loader is in-memory only; PayloadPath requires External/lab host");
        }

        // A blank ConfigBlob gives the token "noop": ConfigBlob "  " yields "noop", while "x" is
        // kept as it is.
        var token = string.IsNullOrWhiteSpace(spec.ConfigBlob)
            ? DefaultPayloadToken
            : spec.ConfigBlob;

        var loaded = new CoreLogicLoadedCandidate(
            Id: spec.Id,
            Kind: spec.Kind,
            Version: spec.Version,
            SeamId: spec.SeamId,
            PayloadToken: token,
            BaselineId: spec.BaselineId);

        return CoreLogicLoadResult.Success(loaded);
    }
}
