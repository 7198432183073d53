/*
 * Describes a candidate for a loader; Validate throws ArgumentException when Id, Version or SeamId
 * is null, empty or whitespace, and leaves the optional fields unchecked.
 */
namespace Brabevex.Engine.Reason.Sandbox;

public sealed record CoreLogicCandidateSpec(
    string Id,
    CoreLogicCandidateKind Kind,
    string Version,
    string SeamId,
    string? PayloadPath = null,
    string? ConfigBlob = null,
    string? ManifestHash = null,
    string? BaselineId = null)
{
    public void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(Id);
        ArgumentException.ThrowIfNullOrWhiteSpace(Version);
        ArgumentException.ThrowIfNullOrWhiteSpace(SeamId);
    }
}
