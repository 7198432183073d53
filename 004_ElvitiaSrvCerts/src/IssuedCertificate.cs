using System.Security.Cryptography.X509Certificates;

namespace Elvitia.Srv.Certs;

/// <summary>A leaf issued by the internal authority, with its private key, and the chain above it (intermediate, then root).</summary>
public sealed record IssuedCertificate(X509Certificate2 Certificate, IReadOnlyList<X509Certificate2> Chain);

/// <summary>One entry of a revocation list: the certificate's serial, when it was revoked and why.</summary>
public sealed record RevokedCertificate(byte[] SerialBytes, DateTimeOffset RevokedUtc, X509RevocationReason? Reason = null);
