using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Brabevex.Shared.Dto;

namespace Brabevex.Shared.Security;

/// <summary>
/// ECDSA-P256 signing for tool transport. Promoted tools travel only as signed envelopes.
/// The canonical bytes are UTF-8 of "status\nkind\ntoolIr\nprovenance\nfailureReason\n"
/// followed by the args and the reference cases at round-trip precision, so signature
/// stability never depends on JSON property order. The private key signs
/// on the authoring machine only; consumers verify with the public key alone.
/// </summary>
public static class ToolSignature
{
    /// <summary>Canonical bytes of the signed content (everything except the signature itself).</summary>
    public static byte[] Canonical(ToolResponse r)
    {
        ArgumentNullException.ThrowIfNull(r);
        var sb = new StringBuilder();
        // Field order and the newline after each field are part of the signature; reordering or
        // adding a field invalidates every existing signature.
        sb.Append(r.Status).Append('\n');
        sb.Append(r.Kind).Append('\n');
        // Null and empty text encode alike, so switching a field between null and "" keeps the
        // signature valid.
        sb.Append(r.ToolIr ?? string.Empty).Append('\n');
        sb.Append(r.Provenance ?? string.Empty).Append('\n');
        sb.Append(r.FailureReason ?? string.Empty).Append('\n');
        // Args null and args empty both give an empty line.
        sb.Append(Numbers(r.Args)).Append('\n');
        // Each reference ends with ';' even when it is the last one, so zero references encode as
        // nothing at all.
        foreach (var reference in r.References ?? [])
            sb.Append(Numbers(reference.Inputs)).Append('=').Append(Fmt(reference.Expected)).Append(':').Append(Fmt(reference.Tolerance)).Append(';');
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>Signs the response, returning base64 ECDSA-SHA256 over its canonical bytes.</summary>
    public static string Sign(ToolResponse r, ECDsa privateKey)
    {
        ArgumentNullException.ThrowIfNull(privateKey);
        return Convert.ToBase64String(privateKey.SignData(Canonical(r), HashAlgorithmName.SHA256));
    }

    /// <summary>Returns a copy of the response carrying the produced signature.</summary>
    public static ToolResponse Signed(ToolResponse r, ECDsa privateKey)
    {
        ArgumentNullException.ThrowIfNull(r);
        return r with { Signature = Sign(r, privateKey) };
    }

    /// <summary>Verifies a response against the known public key. Never trusts the blob alone.</summary>
    public static bool Verify(ToolResponse r, ECDsa publicKey)
    {
        ArgumentNullException.ThrowIfNull(r);
        ArgumentNullException.ThrowIfNull(publicKey);
        // A missing signature counts as a failed verification, not an error.
        if (string.IsNullOrEmpty(r.Signature)) return false;
        try
        {
            return publicKey.VerifyData(Canonical(r), Convert.FromBase64String(r.Signature), HashAlgorithmName.SHA256);
        }
        catch (FormatException)
        {
            // A signature that is not base64 counts as a mismatch, so a corrupted file gives false
            // instead of throwing.
            return false;
        }
    }

    private static string Numbers(IReadOnlyList<double>? xs) =>
        xs is null ? string.Empty : string.Join(",", xs.Select(Fmt));

    /// <summary>
    /// "R" with the invariant culture yields the same digits on every machine, e.g. 0.1 gives "0.1"
    /// and never "0,1", so locale cannot break the signature.
    /// </summary>
    private static string Fmt(double d) => d.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
}
