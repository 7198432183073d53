using System.Collections.Immutable;
using Elvitia.Srv.Abstractions.Config;

namespace Elvitia.Srv.Control.Certificates;

/// <summary>
/// The ACME HTTP-01 answers the data plane must serve, published in every snapshot. No ACME
/// client exists in this build (certificates come from the internal CA), so nothing is ever
/// pending and the list stays empty.
/// </summary>
public sealed class PendingChallengeStore
{
    private readonly ImmutableList<AcmeHttpChallenge> _current = ImmutableList<AcmeHttpChallenge>.Empty;

    /// <summary>The unexpired challenges.</summary>
    public IReadOnlyList<AcmeHttpChallenge> Current => _current;
}
