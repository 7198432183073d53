using Zaltaria.Abstractions.Desktop;
using Zaltaria.Abstractions.Identity;
using Zaltaria.Contracts;
using Pb = Elvitia.Zaltaria.V1;

namespace Zaltaria.Tests.Contracts;

public class ZaltariaContractsTests
{
    private static readonly DisplayLayout Layout = new(3, new RectInt(0, 0, 1920, 1080),
        [new DisplayInfo("s1", new RectInt(0, 0, 1920, 1080), new RectInt(0, 0, 1920, 1040), 96, 96, 1, "\\\\.\\DISPLAY1", true, "luid", 0)]);

    [Fact]
    public void LargeFrame_SplitsUnder64KiB_AndAssemblerJoinsItBack()
    {
        // Seeded random bytes keep the split repeatable. 150 000 bytes cannot fit in fewer than
        // three messages of 64 KiB.
        var jpeg = new byte[150_000];
        new Random(7).NextBytes(jpeg);
        var msg = new ZaltariaMediaMessage("sess", "s1", 3, 42, DesktopMediaKind.Keyframe, Layout,
            [new MediaRect(5, 0, 0, 1920, 1080, "image/jpeg", 1, 1, 1920, 1080, jpeg)], [], null, false, DesktopCodec.H264Annex);

        var parts = MediaMux.Split(msg);

        // 65 536 bytes is 64 KiB, the limit for each serialized message.
        Assert.All(parts, p => Assert.True(p.CalculateSize() <= 65_536));
        // The layout travels ahead of the media as its own message.
        Assert.Equal(Pb.ZaltariaMediaMessage.Types.Kind.Layout, parts[0].Kind);
        Assert.Empty(parts[0].Rects);
        Assert.Equal(1920, parts[0].Layout.Screens[0].Bounds.Width);

        var assembler = new MediaFrameAssembler();
        Pb.ZaltariaMediaMessage? joined = null;
        // The leading layout message is not fed to the assembler.
        foreach (var p in parts.Skip(1))
        {
            Assert.Equal(Pb.ZaltariaMediaMessage.Types.Codec.H264, p.Codec);
            // The frame may complete only on its last chunk, so nothing is joined before the final
            // part.
            Assert.Null(joined);
            if (assembler.TryComplete(p, out var ready))
                joined = ready;
        }

        Assert.True(parts.Count > 3);
        Assert.NotNull(joined);
        Assert.Equal(Pb.ZaltariaMediaMessage.Types.Kind.Keyframe, joined.Kind);
        Assert.Equal(jpeg, joined.Rects.Single().Bytes.ToByteArray());
    }

    [Fact]
    public void Assembler_PassesUnchunkedMultiRectMessageWhole()
    {
        // Without chunk data, the assembler must return the message at once with both rects in
        // their order.
        var pb = new Pb.ZaltariaMediaMessage { Kind = Pb.ZaltariaMediaMessage.Types.Kind.VideoBatch };
        pb.Rects.Add(new Pb.MediaRect { RectId = 1, Bytes = Google.Protobuf.ByteString.CopyFrom([1, 2]) });
        pb.Rects.Add(new Pb.MediaRect { RectId = 2, Bytes = Google.Protobuf.ByteString.CopyFrom([3]) });

        Assert.True(new MediaFrameAssembler().TryComplete(pb, out var ready));
        Assert.Equal([1u, 2u], ready.Rects.Select(r => r.RectId));
        Assert.Equal([3], ready.Rects[1].Bytes.ToByteArray());
    }

    [Fact]
    public void OversizeVideoBatch_IsDropped()
    {
        var pb = new Pb.ZaltariaMediaMessage { Kind = Pb.ZaltariaMediaMessage.Types.Kind.VideoBatch };
        // 70 000 bytes exceeds 64 KiB; an oversize video batch is dropped rather than split.
        pb.Rects.Add(new Pb.MediaRect { Bytes = Google.Protobuf.ByteString.CopyFrom(new byte[70_000]) });
        Assert.Empty(MediaMux.Split(pb));
    }

    [Fact]
    public void Input_RoundTrip_KeepsTypeAndPhysPresence()
    {
        var input = new ZaltariaInput("sess", 9, 3, "s1", DesktopInputType.SetBounds, 0.5, 0.25, 0, null,
            1, 1, null, null, null, null, 0, 0);

        var pb = MediaProtoMapper.ToProto(input);
        Assert.Equal(Pb.ZaltariaInput.Types.Type.SetBounds, pb.Type);
        var back = MediaProtoMapper.FromProto(Pb.ZaltariaInput.Parser.ParseFrom(Google.Protobuf.MessageExtensions.ToByteArray(pb)));

        Assert.Equal(DesktopInputType.SetBounds, back.Type);
        // A zero PhysX must come back as 0, not as absent, while the unset PhysY stays null.
        Assert.Equal(0, back.PhysX);
        Assert.Null(back.PhysY);
        Assert.Null(back.Modifiers);
    }

    [Fact]
    public void HostFrame_RoundTripsKindAndJson_AndEmptyFrameIsRejected()
    {
        var (kind, payload) = HostAttachWire.Decode(HostAttachWire.EncodeJson(HostAttachWire.Register, new HostRegisterMessage("pc-1", "key", "Desk", true)));
        Assert.Equal(HostAttachWire.Register, kind);
        Assert.Equal(new HostRegisterMessage("pc-1", "key", "Desk", true), HostAttachWire.ReadJson<HostRegisterMessage>(payload));
        // An empty frame carries no kind and must throw InvalidDataException.
        Assert.Throws<InvalidDataException>(() => HostAttachWire.Decode(ReadOnlyMemory<byte>.Empty));
    }
}
