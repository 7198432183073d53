using Elvitia.Srv.Bundles;

namespace Srv.Tests;

public class BundleArchiveTests
{
    [Fact]
    public async Task PackThenExtract_GivesSameBytesAndHash()
    {
        var root = Directory.CreateTempSubdirectory("bundle").FullName;
        var src = Directory.CreateDirectory(Path.Combine(root, "src")).FullName;
        File.WriteAllText(Path.Combine(src, "index.html"), "<h1>hi</h1>");
        Directory.CreateDirectory(Path.Combine(src, "lib"));
        // 5,000 bytes cycling through 0–255, so the content covers every byte value.
        File.WriteAllBytes(Path.Combine(src, "lib", "data.bin"), Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray());

        var packed = await BundleArchive.PackAsync(src, Path.Combine(root, "b.bundle"), default);
        // FileCount counts files: index.html and lib/data.bin.
        Assert.Equal(2, packed.FileCount);

        var dest = Path.Combine(root, "out");
        await using (var s = packed.OpenRead())
            await BundleArchive.ExtractAsync(s, dest, packed.Hash, default);

        Assert.Equal(File.ReadAllBytes(Path.Combine(src, "lib", "data.bin")), File.ReadAllBytes(Path.Combine(dest, "lib", "data.bin")));
        Assert.Equal("<h1>hi</h1>", File.ReadAllText(Path.Combine(dest, "index.html")));
        // The same hash comes from the extracted tree and from the archive stream alone, so either
        // can be checked without the other.
        Assert.Equal(packed.Hash, await BundleArchive.HashDirectoryAsync(dest, default));
        await using (var s = packed.OpenRead())
            Assert.Equal(packed.Hash, await BundleArchive.HashArchiveAsync(s, default));
    }

    [Fact]
    public async Task Extract_WithWrongHash_RefusesAndWritesNothing()
    {
        var root = Directory.CreateTempSubdirectory("bundle").FullName;
        var src = Directory.CreateDirectory(Path.Combine(root, "src")).FullName;
        File.WriteAllText(Path.Combine(src, "a.txt"), "a");
        var packed = await BundleArchive.PackAsync(src, Path.Combine(root, "b.bundle"), default);

        var dest = Path.Combine(root, "out");
        await using var s = packed.OpenRead();
        await Assert.ThrowsAsync<BundleIntegrityException>(() => BundleArchive.ExtractAsync(s, dest, "sha256:00", default));
        // The hash is checked before anything is written; the destination folder is not even
        // created.
        Assert.False(Directory.Exists(dest));
    }
}
