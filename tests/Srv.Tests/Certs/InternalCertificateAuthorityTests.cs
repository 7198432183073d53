using System.Security.Cryptography.X509Certificates;
using Elvitia.Srv.Certs;

namespace Srv.Tests.Certs;

public class InternalCertificateAuthorityTests
{
    [Fact]
    public void IssuedLeafChainsToRoot_AndItsRevocationIsListed()
    {
        var ca = InternalCertificateAuthority.Create("Test");
        var issued = ca.IssueServerCertificate(["a.test"]);

        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(ca.Root);
        chain.ChainPolicy.ExtraStore.AddRange(issued.Chain.ToArray());
        // Revocation is not checked here. This part tests signing only, and the CRL is tested
        // below.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        Assert.True(chain.Build(issued.Certificate));
        Assert.True(issued.Certificate.HasPrivateKey);

        var serial = issued.Certificate.SerialNumberBytes.ToArray();
        var crl = ca.CreateRevocationList(
            [new RevokedCertificate(serial, DateTimeOffset.UtcNow, X509RevocationReason.KeyCompromise)], number: 1);

        var listed = CertificateRevocationListBuilder.Load(crl, out var number);
        Assert.Equal(1, (int)number);
        // RemoveEntry returns true only if the serial was listed.
        Assert.True(listed.RemoveEntry(serial));
    }

    [Fact]
    public void Leaf_NeverOutlivesTheIntermediate_AndNeedsAName()
    {
        var ca = InternalCertificateAuthority.Create();

        // Fifty years is asked for on purpose, to show the cap.
        var leaf = ca.IssueServerCertificate(["b.test"], TimeSpan.FromDays(365 * 50)).Certificate;

        // The leaf's NotAfter is capped at the intermediate's NotAfter.
        Assert.Equal(ca.Intermediate.NotAfter, leaf.NotAfter);
        Assert.Throws<ArgumentException>(() => ca.IssueServerCertificate([]));
    }

    [Fact]
    public void ExportedAuthority_ImportsAndKeepsIssuing()
    {
        var ca = InternalCertificateAuthority.Create();

        var restored = InternalCertificateAuthority.Import(ca.Export("pw"), "pw");

        Assert.Equal(ca.Root.Thumbprint, restored.Root.Thumbprint);
        Assert.Equal(ca.Intermediate.Subject, restored.IssueNodeIdentity("node-1").Certificate.Issuer);
        // A certificate loaded from raw bytes carries no private key, so this authority cannot
        // sign a root CRL.
        Assert.Throws<InvalidOperationException>(() =>
            new InternalCertificateAuthority(X509CertificateLoader.LoadCertificate(ca.Root.RawData), ca.Intermediate)
                .CreateRootRevocationList([], 1));
    }
}
