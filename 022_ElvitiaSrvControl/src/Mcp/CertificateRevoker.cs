using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Control.Certificates;
using Elvitia.Srv.Control.Snapshot;
using Elvitia.Srv.Mcp;

namespace Elvitia.Srv.Control.Mcp;

/// <summary>
/// Revokes an internal-CA certificate and republishes the snapshot, folding the
/// <see cref="RevocationOutcome"/> cases into the one <see cref="CertificateRevocationResult"/> the
/// MCP tools speak.
/// </summary>
public sealed class CertificateRevoker(CertificateService certificates, SnapshotBuilder snapshots) : ICertificateRevoker
{
    /// <inheritdoc />
    public async Task<CertificateRevocationResult> RevokeAsync(
        string certificateId,
        RevocationReason reason,
        CancellationToken cancellationToken)
    {
        // The revocation happens first. The snapshot is republished only afterwards, and only for
        // a fresh revocation.
        var outcome = await certificates.RevokeAsync(certificateId, reason, cancellationToken).ConfigureAwait(false);
        switch (outcome)
        {
            case RevocationOutcome.NotFound:
                // The id is echoed back as given, so the caller can see what did not match.
                return new CertificateRevocationResult(false, false,
                    $"No certificate with id '{certificateId}'.");
            case RevocationOutcome.NotOurs:
                return new CertificateRevocationResult(false, false,
                    "That certificate was issued by a public CA. Revoke it with that CA; this control plane's CRL only covers what its internal CA issued.");
            case RevocationOutcome.AlreadyRevoked:
                // This reports success flagged as already revoked. Trust did not change, so
                // nothing is republished.
                return new CertificateRevocationResult(true, true, null);
            default: // Revoked — the only remaining outcome. Trust changed, so the snapshot must too.
                // If publishing throws, the revocation has already been made and the exception
                // propagates instead of a result.
                await snapshots.PublishAsync(cancellationToken).ConfigureAwait(false);
                return new CertificateRevocationResult(true, false, null);
        }
    }
}
