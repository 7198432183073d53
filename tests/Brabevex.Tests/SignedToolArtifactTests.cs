using Brabevex.Shared.Dto;
using Brabevex.Shared.Security;

namespace Brabevex.Tests;

public class SignedToolArtifactTests
{
    [Fact]
    public void SignedArtifact_LoadsVerified_AndTamperedFileIsRejected()
    {
        using var key = ToolKeys.CreatePrivate();
        var pub = ToolKeys.ImportPublicKey(ToolKeys.ExportPublicKey(key));
        var signed = ToolSignature.Signed(new ToolResponse("ok", "formula", "x*2", [1.0], [new ReferenceCaseDto([1.0], 2.0, 0.01)]), key);
        // The "sub" folder does not exist yet, so Save must create it.
        var path = Path.Combine(Directory.CreateTempSubdirectory("tool").FullName, "sub", "t.json");

        SignedToolArtifact.Save(path, signed);
        Assert.Equal("x*2", SignedToolArtifact.TryLoadVerified(path, pub)?.ToolIr);

        File.WriteAllText(path, File.ReadAllText(path).Replace("x*2", "x*3"));
        // A tampered file still parses; only the verified load rejects it.
        Assert.NotNull(SignedToolArtifact.TryLoad(path));
        Assert.Null(SignedToolArtifact.TryLoadVerified(path, pub));
    }

    [Fact]
    public void UnsignedResponse_IsRefusedAtSave()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n") + ".json");
        // A response without a signature throws at save time.
        Assert.Throws<ArgumentException>(() => SignedToolArtifact.Save(path, new ToolResponse("ok", "formula")));
    }
}
