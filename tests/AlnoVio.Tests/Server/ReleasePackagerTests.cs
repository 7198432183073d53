using System.IO.Compression;
using System.Security.Cryptography;
using AlnoVio.Server.Update;

namespace AlnoVio.Tests.Server;

public sealed class ReleasePackagerTests : IDisposable
{
    /// <summary>
    /// The tag in this path is 0001.0002.0000.0000, so only a Pack for that version may accept it;
    /// the refusal test below asks for another tag.
    /// </summary>
    private const string Url = "https://updates.example/api/git/repos/fenvinor/elvitia-srv/releases/0001.0002.0000.0000/assets/ddb-linux-x64.zip";
    private readonly string _dir = Directory.CreateTempSubdirectory("alnovio-pack-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Pack_hash_is_the_sha256_of_the_zip_and_the_manifest_reads_back()
    {
        var publish = Directory.CreateDirectory(Path.Combine(_dir, "publish")).FullName;
        File.WriteAllText(Path.Combine(publish, "ddb.dll"), "binary");
        // The publish folder already holds a stale ddb.version, and the zip entry must carry the
        // version passed to Pack instead.
        File.WriteAllText(Path.Combine(publish, "ddb.version"), "stale");
        var zip = Path.Combine(_dir, "ddb.zip");

        var asset = ReleasePackager.Pack(publish, "0001.0002.0000.0000", "linux-x64", Url, zip);

        // The recorded hash has to match the bytes on disk, so the zip cannot change after it is
        // hashed.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(zip))), asset.Sha256);
        using (var archive = ZipFile.OpenRead(zip))
        {
            using var marker = new StreamReader(archive.GetEntry("ddb.version")!.Open());
            Assert.Equal("0001.0002.0000.0000\n", marker.ReadToEnd());
        }
        var json = ReleasePackager.ManifestJson("0001.0002.0000.0000", "stable", [asset]);
        Assert.Equal(asset.Sha256, ReleaseManifest.Parse(System.Text.Encoding.UTF8.GetBytes(json)).Assets.Single().Sha256);
    }

    [Fact]
    public void Pack_refuses_a_url_under_another_tag_and_leaves_the_old_zip()
    {
        var zip = Path.Combine(_dir, "ddb.zip");
        File.WriteAllText(zip, "previous");

        // A version that differs from the tag in the URL must throw before the existing zip is
        // touched.
        Assert.Throws<InvalidOperationException>(() => ReleasePackager.Pack(_dir, "0001.0003.0000.0000", "linux-x64", Url, zip));
        Assert.Equal("previous", File.ReadAllText(zip));
    }

    [Fact]
    public void Manifest_with_a_short_hash_is_refused()
    {
        // The sha256 field must be a full hex digest, and three characters are rejected by Parse.
        var json = """{"version":"1.0.0","channel":"stable","assets":[{"rid":"linux-x64","url":"u","sha256":"abc"}]}""";

        Assert.Throws<InvalidOperationException>(() => ReleaseManifest.Parse(System.Text.Encoding.UTF8.GetBytes(json)));
    }
}
