/*
 * Converts between the desktop abstraction records and the generated protobuf messages. Media
 * messages, display layouts and rectangles go to protobuf, and input events go both ways. Missing
 * optional values get defaults on the way out, and empty protobuf values turn back into null on
 * the way in, so an input sent out and read back keeps its nulls. Enum values are cast by number,
 * so the two enum definitions must keep matching values.
 */
using Google.Protobuf;
using Zaltaria.Abstractions.Desktop;
using Zaltaria.Abstractions.Identity;

namespace Zaltaria.Contracts;

/// <summary>
/// Maps between the Zaltaria.Abstractions.Desktop models and the Elvitia.Zaltaria.V1 protobuf types. Null
/// strings become "" because protobuf string fields cannot hold null.
/// </summary>
public static class MediaProtoMapper
{
    public static Elvitia.Zaltaria.V1.ZaltariaMediaMessage ToProto(ZaltariaMediaMessage msg)
    {
        var pb = new Elvitia.Zaltaria.V1.ZaltariaMediaMessage
        {
            SessionId = msg.SessionId ?? "",
            ScreenId = msg.ScreenId ?? "",
            LayoutGeneration = msg.LayoutGeneration,
            Seq = msg.Seq,
            Kind = (Elvitia.Zaltaria.V1.ZaltariaMediaMessage.Types.Kind)msg.Kind,
            IsProtected = msg.Protected,
            Codec = msg.Codec == DesktopCodec.H264Annex
                ? Elvitia.Zaltaria.V1.ZaltariaMediaMessage.Types.Codec.H264
                : Elvitia.Zaltaria.V1.ZaltariaMediaMessage.Types.Codec.Jpeg,
        };
        if (msg.Layout is not null)
            pb.Layout = ToProto(msg.Layout);
        if (msg.Cursor is not null)
        {
            pb.Cursor = new Elvitia.Zaltaria.V1.CursorState
            {
                X = msg.Cursor.X,
                Y = msg.Cursor.Y,
                HotspotX = msg.Cursor.HotspotX,
                HotspotY = msg.Cursor.HotspotY,
                ShapeId = msg.Cursor.ShapeId ?? "",
                Visible = msg.Cursor.Visible,
            };
        }
        foreach (var r in msg.Rects)
        {
            pb.Rects.Add(new Elvitia.Zaltaria.V1.MediaRect
            {
                RectId = r.RectId,
                X = r.X,
                Y = r.Y,
                W = r.W,
                H = r.H,
                Mime = r.Mime ?? "image/jpeg",
                ScaleX = r.ScaleX,
                ScaleY = r.ScaleY,
                SourceW = r.SourceW,
                SourceH = r.SourceH,
                Bytes = ByteString.CopyFrom(r.Bytes ?? []),
                ChunkIndex = r.ChunkIndex,
                ChunkCount = r.ChunkCount,
            });
        }

        return pb;
    }

    public static Elvitia.Zaltaria.V1.DisplayLayout ToProto(DisplayLayout layout)
    {
        var pb = new Elvitia.Zaltaria.V1.DisplayLayout
        {
            LayoutGeneration = layout.LayoutGeneration,
            VirtualBounds = ToProto(layout.VirtualBounds),
        };
        foreach (var s in layout.Screens)
        {
            pb.Screens.Add(new Elvitia.Zaltaria.V1.DisplayInfo
            {
                ScreenId = s.ScreenId,
                Bounds = ToProto(s.Bounds),
                WorkArea = ToProto(s.WorkArea),
                DpiX = s.DpiX,
                DpiY = s.DpiY,
                ScaleFactor = s.ScaleFactor,
                GdiDeviceName = s.GdiDeviceName ?? "",
                IsPrimary = s.IsPrimary,
                AdapterLuid = s.AdapterLuid ?? "",
                OutputIndex = s.OutputIndex,
            });
        }
        // A null Windows list is treated as empty and adds no windows.
        foreach (var w in layout.Windows ?? [])
        {
            pb.Windows.Add(new Elvitia.Zaltaria.V1.RemoteWindow
            {
                WindowId = w.WindowId ?? "",
                Title = w.Title ?? "",
                AppName = w.AppName ?? "",
                Exe = w.Exe ?? "",
                Bounds = ToProto(w.Bounds),
                IsFocused = w.Focused,
            });
        }
        return pb;
    }

    /// <summary>
    /// Used for the virtual bounds, each screen's bounds and work area, and each window's bounds.
    /// </summary>
    public static Elvitia.Zaltaria.V1.RectInt ToProto(RectInt r) => new()
    {
        X = r.X,
        Y = r.Y,
        Width = r.Width,
        Height = r.Height,
    };

    /// <summary>
    /// PhysX and PhysY are presence-tracked: they become null only when not set, so an explicit 0
    /// stays distinct from absent. An empty Button, Key, Text or modifier list becomes null, so Key
    /// "" comes back as null.
    /// </summary>
    public static ZaltariaInput FromProto(Elvitia.Zaltaria.V1.ZaltariaInput pb) => new(
        SessionId: pb.SessionId,
        Seq: pb.Seq,
        LayoutGeneration: pb.LayoutGeneration,
        ScreenId: pb.ScreenId,
        Type: (DesktopInputType)pb.Type,
        ImageX: pb.ImageX,
        ImageY: pb.ImageY,
        PhysX: pb.HasPhysX ? pb.PhysX : null,
        PhysY: pb.HasPhysY ? pb.PhysY : null,
        CanvasScaleX: pb.CanvasScaleX,
        CanvasScaleY: pb.CanvasScaleY,
        Button: string.IsNullOrEmpty(pb.Button) ? null : pb.Button,
        Modifiers: pb.Modifiers.Count == 0 ? null : [.. pb.Modifiers],
        Key: string.IsNullOrEmpty(pb.Key) ? null : pb.Key,
        Text: string.IsNullOrEmpty(pb.Text) ? null : pb.Text,
        WheelDx: pb.WheelDx,
        WheelDy: pb.WheelDy);

    /// <summary>
    /// The reverse of FromProto. Nulls become empty strings, and PhysX, PhysY and modifiers are set
    /// only when present, so FromProto returns the same nulls.
    /// </summary>
    public static Elvitia.Zaltaria.V1.ZaltariaInput ToProto(ZaltariaInput input)
    {
        var pb = new Elvitia.Zaltaria.V1.ZaltariaInput
        {
            SessionId = input.SessionId ?? "",
            Seq = input.Seq,
            LayoutGeneration = input.LayoutGeneration,
            ScreenId = input.ScreenId ?? "",
            Type = (Elvitia.Zaltaria.V1.ZaltariaInput.Types.Type)input.Type,
            ImageX = input.ImageX,
            ImageY = input.ImageY,
            CanvasScaleX = input.CanvasScaleX,
            CanvasScaleY = input.CanvasScaleY,
            Button = input.Button ?? "",
            Key = input.Key ?? "",
            Text = input.Text ?? "",
            WheelDx = input.WheelDx,
            WheelDy = input.WheelDy,
        };
        // Assigning the optional field marks it present even when the value is 0.
        if (input.PhysX is { } physX)
            pb.PhysX = physX;
        if (input.PhysY is { } physY)
            pb.PhysY = physY;
        if (input.Modifiers is not null)
            pb.Modifiers.AddRange(input.Modifiers);
        return pb;
    }
}
