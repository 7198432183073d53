using System;
using System.Security.Cryptography;

namespace Brabevex.Shared.Security;

/// <summary>
/// ECDSA-P256 key helpers for tool signing. Public keys travel as base64
/// SubjectPublicKeyInfo; private keys as base64 PKCS#8. The private key
/// signs on the authoring machine only — verification needs the public key alone.
/// </summary>
public static class ToolKeys
{
    /// <summary>Creates a fresh P-256 signing key.</summary>
    public static ECDsa CreatePrivate() => ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>Exports the public key to base64 SubjectPublicKeyInfo.</summary>
    public static string ExportPublicKey(ECDsa key)
    {
        ArgumentNullException.ThrowIfNull(key);
        return Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
    }

    /// <summary>Imports a P-256 public key from base64 SubjectPublicKeyInfo.</summary>
    public static ECDsa ImportPublicKey(string base64)
    {
        ArgumentException.ThrowIfNullOrEmpty(base64);
        // ECDsa.Create() has no fixed curve; the curve comes from the imported
        // SubjectPublicKeyInfo, so a key on another curve is accepted too.
        var k = ECDsa.Create();
        // Bad base64 throws FormatException and a bad key blob throws CryptographicException; both
        // go to the caller.
        k.ImportSubjectPublicKeyInfo(Convert.FromBase64String(base64), out _);
        return k;
    }

    /// <summary>Exports the private key to base64 PKCS#8.</summary>
    public static string ExportPrivateKey(ECDsa key)
    {
        ArgumentNullException.ThrowIfNull(key);
        return Convert.ToBase64String(key.ExportPkcs8PrivateKey());
    }

    /// <summary>Imports a P-256 private key from base64 PKCS#8.</summary>
    public static ECDsa ImportPrivateKey(string base64)
    {
        ArgumentException.ThrowIfNullOrEmpty(base64);
        // The curve is taken from the PKCS#8 blob, not forced to P-256.
        var k = ECDsa.Create();
        // The returned key holds private material; the caller owns it and must dispose it.
        k.ImportPkcs8PrivateKey(Convert.FromBase64String(base64), out _);
        return k;
    }
}
