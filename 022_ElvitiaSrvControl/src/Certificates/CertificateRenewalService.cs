using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Control.Snapshot;
using Elvitia.Srv.Data;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Elvitia.Srv.Control.Certificates;

/// <summary>
/// Keeps the certificates current: on every reconcile request and every
/// <see cref="CertificateOptions.CheckInterval"/>, a TLS binding with no certificate gets one from
/// the internal CA (there is no ACME client, so ACME-mode bindings are served the same way) and an
/// internal certificate inside <see cref="CertificateOptions.RenewBefore"/> of expiry is reissued.
/// Any change is published.
/// </summary>
public sealed class CertificateRenewalService : BackgroundService
{
    private readonly CertificateService _certificates;
    private readonly ISrvStore _store;
    private readonly CertificateOptions _options;
    private readonly CertificateReconcileSignal _signal;
    private readonly SnapshotBuilder _snapshots;
    private readonly ILogger<CertificateRenewalService> _logger;

    public CertificateRenewalService(CertificateService certificates, ISrvStore store, CertificateOptions options,
        CertificateReconcileSignal signal, SnapshotBuilder snapshots, ILogger<CertificateRenewalService> logger)
    {
        _certificates = certificates;
        _store = store;
        _options = options;
        _signal = signal;
        _snapshots = snapshots;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var wake = _signal.Subscribe();
        try
        {
            // The first pass waits for startup (the store is opened by BootstrapService).
            await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                if (await ReconcileAsync(stoppingToken).ConfigureAwait(false) > 0)
                    await _snapshots.PublishAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogError(exception, "Certificate reconcile failed; will retry.");
            }

            try
            {
                await wake.WaitAsync(_options.CheckInterval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>One pass; returns how many certificates were issued or renewed.</summary>
    internal async Task<int> ReconcileAsync(CancellationToken cancellationToken)
    {
        var changed = 0;
        var now = DateTimeOffset.UtcNow;
        foreach (var expiring in await _store.Certificates.ListExpiringAsync(now + _options.RenewBefore, cancellationToken).ConfigureAwait(false))
        {
            if (expiring.Source != TlsMode.Internal || expiring.RevokedUtc is not null) continue;
            await _certificates.RenewAsync(expiring, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Renewed certificate {Id} for {Names}.", expiring.Id, string.Join(", ", expiring.SubjectNames));
            changed++;
        }

        foreach (var site in await _store.Sites.ListAsync(cancellationToken).ConfigureAwait(false))
        {
            foreach (var binding in site.Bindings)
            {
                if (binding.Tls is not (TlsMode.Acme or TlsMode.Internal) || binding.CertificateId is not null) continue;
                var existing = await _store.Certificates.FindForHostAsync(binding.Host, cancellationToken).ConfigureAwait(false);
                if (existing is not null && existing.RevokedUtc is null && existing.NotAfterUtc > now) continue;
                var issued = await _certificates.IssueInternalAsync([binding.Host], cancellationToken).ConfigureAwait(false);
                _logger.LogInformation("Issued internal certificate {Id} for {Host}.", issued.Id, binding.Host);
                changed++;
            }
        }
        return changed;
    }
}
