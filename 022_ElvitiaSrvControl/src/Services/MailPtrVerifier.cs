using System.Net;
using Elvitia.Srv.Abstractions.Sites;
using Elvitia.Srv.Data;

namespace Elvitia.Srv.Control.Services;

/// <summary>
/// The result of a forward-confirmed-reverse DNS check for a mail site's public IP.
/// </summary>
public sealed record MailPtrOutcome
{
    /// <summary>Whether the check passed.</summary>
    public required bool Success { get; init; }

    /// <summary>A short machine code explaining a failure, when there is one.</summary>
    public string? Code { get; init; }

    /// <summary>An operator-facing message describing a failure, when there is one.</summary>
    public string? Message { get; init; }

    public static MailPtrOutcome Ok() => new() { Success = true };
    public static MailPtrOutcome Fail(string code, string message) => new() { Success = false, Code = code, Message = message };
}

/// <summary>
/// The pure FCRDNS evaluation, split out of the verifier so it can be tested without DNS.
/// </summary>
public static class MailPtrCheck
{
    public const string PtrMissing = "ptr_missing";
    public const string PtrMismatch = "ptr_mismatch";
    public const string ForwardMismatch = "forward_mismatch";

    /// <summary>Normalizes a DNS name for comparison (case-insensitive, no trailing dot).</summary>
    public static string NormalizeName(string? name)
        => (name ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();

    /// <summary>
    /// Evaluates forward-confirmed-reverse DNS.
    /// </summary>
    /// <param name="publicIp">The mail site's public address.</param>
    /// <param name="mailHostname">The pinned hostname the site must answer on.</param>
    /// <param name="ptrNames">The PTR names the address reverses to (may be several).</param>
    /// <param name="mailHostnameAddresses">The A records <paramref name="mailHostname"/> resolves to.</param>
    /// <param name="ptrForwardAddresses">The A records each PTR name resolves to.</param>
    public static MailPtrOutcome Evaluate(
        IPAddress publicIp,
        string? mailHostname,
        IReadOnlyList<string> ptrNames,
        IReadOnlyList<IPAddress> mailHostnameAddresses,
        IReadOnlyList<IPAddress> ptrForwardAddresses)
    {
        ArgumentNullException.ThrowIfNull(publicIp);
        ArgumentNullException.ThrowIfNull(ptrNames);
        ArgumentNullException.ThrowIfNull(mailHostnameAddresses);
        ArgumentNullException.ThrowIfNull(ptrForwardAddresses);

        // A null hostname becomes empty. It is only used in the failure message.
        var mailHost = NormalizeName(mailHostname);
        var ptrs = new List<string>(ptrNames.Count);
        foreach (var ptr in ptrNames)
        {
            var normalized = NormalizeName(ptr);
            // Blank PTR names are ignored, so a list holding only blanks counts as missing.
            if (normalized.Length > 0)
            {
                ptrs.Add(normalized);
            }
        }

        // The checks run in a fixed order, and the first failure decides the code: missing, then
        // PTR mismatch, then forward mismatch.
        if (ptrs.Count == 0)
        {
            return MailPtrOutcome.Fail(PtrMissing, $"No PTR record for {publicIp}.");
        }

        // Forward confirmation: one of the PTR names must resolve back to the public IP.
        if (!Contains(ptrForwardAddresses, publicIp))
        {
            return MailPtrOutcome.Fail(
                PtrMismatch,
                $"PTR for {publicIp} is '{string.Join(", ", ptrs)}', but that name does not resolve back to {publicIp}.");
        }

        // The mail hostname must point at the public IP too.
        if (!Contains(mailHostnameAddresses, publicIp))
        {
            return MailPtrOutcome.Fail(ForwardMismatch, $"'{mailHost}' does not resolve to {publicIp}.");
        }

        return MailPtrOutcome.Ok();
    }

    private static bool Contains(IReadOnlyList<IPAddress> addresses, IPAddress ip)
    {
        foreach (var address in addresses)
        {
            // IPAddress.Equals compares the address family, so an IPv4 address does not match its
            // IPv4-mapped IPv6 form.
            if (ip.Equals(address))
            {
                return true;
            }
        }

        return false;
    }
}

/// <summary>
/// Verifies forward-confirmed reverse DNS for a elvitiaMail site's public IP and stamps
/// <see cref="Site.PtrVerified"/> on success.
/// </summary>
public sealed class MailPtrVerifier
{
    private readonly IDnsLookup _dns;
    private readonly ISrvStore _store;

    public MailPtrVerifier(IDnsLookup dns, ISrvStore store)
    {
        _dns = dns;
        _store = store;
    }

    /// <summary>
    /// Verifies the site's public IP and, on success, persists <see cref="Site.PtrVerified"/> on
    /// the site and <see cref="ElvitiaMailWorkload.Hostname"/> on its workload.
    /// </summary>
    public async Task<(MailPtrOutcome Outcome, Site? Site)> VerifyAsync(
        Site site,
        string name,
        string address,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(site);

        // On any failure, nothing is persisted and the returned site is null.
        if (site.Workload is not ElvitiaMailWorkload)
        {
            return (MailPtrOutcome.Fail("invalid_request", "PTR can only be verified for a elvitiaMail site."), null);
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return (MailPtrOutcome.Fail("invalid_request", "A PTR name is required."), null);
        }

        if (!IPAddress.TryParse(address, out var ip))
        {
            return (MailPtrOutcome.Fail("invalid_request", $"'{address}' is not an IP address."), null);
        }

        // The normalized name is used both for the lookups and as the hostname stored on success.
        var mailHostname = MailPtrCheck.NormalizeName(name);

        var ptrs = await _dns.LookupPtrAsync(ip, cancellationToken).ConfigureAwait(false);
        var mailForwards = await _dns.LookupForwardAsync(mailHostname, cancellationToken).ConfigureAwait(false);
        var ptrForwards = new List<IPAddress>();
        foreach (var ptr in ptrs)
        {
            // Each PTR name is resolved in turn. All results feed a single pool for the
            // forward-confirmation check.
            var forward = await _dns.LookupForwardAsync(ptr, cancellationToken).ConfigureAwait(false);
            ptrForwards.AddRange(forward);
        }

        var outcome = MailPtrCheck.Evaluate(ip, mailHostname, ptrs, mailForwards, ptrForwards);
        if (!outcome.Success)
        {
            return (outcome, null);
        }

        var updated = site with { PtrVerified = true };
        if (site.Workload is ElvitiaMailWorkload mail)
        {
            updated = updated with { Workload = mail with { Hostname = mailHostname } };
        }

        // The returned site is what the store handed back, not the local copy.
        var stored = await _store.Sites.UpdateAsync(updated, cancellationToken).ConfigureAwait(false);
        return (outcome, stored);
    }
}
