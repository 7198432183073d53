using MimeKit;
using MimeKit.Cryptography;

namespace Elvitia.Mail.Smtp;

/// <summary>DKIM signing of outbound mail with the private key kept in the secrets directory.</summary>
public static class Dkim
{
    /// <summary>The PEM text of the first <c>*.pem</c> file in <paramref name="secretsDirectory"/>
    /// holding a private key, or null when there is none.</summary>
    public static string? FindPem(string? secretsDirectory)
    {
        if (string.IsNullOrWhiteSpace(secretsDirectory) || !Directory.Exists(secretsDirectory))
            return null;
        foreach (var path in Directory.GetFiles(secretsDirectory, "*.pem").Order(StringComparer.Ordinal))
        {
            var text = File.ReadAllText(path);
            if (text.Contains("PRIVATE KEY-----", StringComparison.Ordinal))
                return text;
        }
        return null;
    }

    /// <summary>Adds a DKIM-Signature (relaxed/relaxed, rsa-sha256) over From, To, Subject, Date and Message-ID.</summary>
    public static void Sign(MimeMessage mime, string pem, string domain, string selector)
    {
        using var key = new MemoryStream(System.Text.Encoding.ASCII.GetBytes(pem));
        var signer = new DkimSigner(key, domain, selector, DkimSignatureAlgorithm.RsaSha256)
        {
            HeaderCanonicalizationAlgorithm = DkimCanonicalizationAlgorithm.Relaxed,
            BodyCanonicalizationAlgorithm = DkimCanonicalizationAlgorithm.Relaxed,
        };
        mime.Prepare(EncodingConstraint.SevenBit);
        signer.Sign(mime, new[] { HeaderId.From, HeaderId.To, HeaderId.Subject, HeaderId.Date, HeaderId.MessageId });
    }
}
