namespace Elvitia.Srv.Control.Updates;

/// <summary>
/// A release published on the update repository, reduced to the parts the
/// control plane acts on. Only its version, its prerelease flag and the names
/// of its assets are kept, so the FenbeTix wire model never leaks past
/// <see cref="ReleaseSource"/>.
/// </summary>
public sealed record AvailableRelease(string Version, bool Prerelease, IReadOnlyList<string> Assets);
