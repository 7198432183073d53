using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.Versioning;
using Zaltaria.Abstractions.Desktop;

namespace Zaltaria.Desktop.Windows;

/// <summary>
/// GDI+ JPEG encoding for capture frames: at the configured quality, or stepped down until the
/// image fits one media frame.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class JpegBoundedEncoder
{
    private static readonly ImageCodecInfo JpegCodec =
        ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    public readonly record struct EncodedScreen(byte[] Jpeg, int W, int H);

    /// <summary>Resamples the bitmap to exactly width x height.</summary>
    public static Bitmap Scale(Bitmap src, int width, int height)
    {
        var dst = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(dst);
        g.InterpolationMode = InterpolationMode.HighQualityBilinear;
        g.DrawImage(src, 0, 0, width, height);
        return dst;
    }

    /// <summary>Whole screen, long edge capped at maxEdge, at the configured quality.</summary>
    public static EncodedScreen EncodeScreen(Bitmap src, int maxEdge)
    {
        var (w, h) = DesktopClickMapper.FitMaxEdge(src.Width, src.Height, maxEdge);
        if (w == src.Width && h == src.Height)
            return new EncodedScreen(EncodeQuality(src), w, h);
        using var scaled = Scale(src, w, h);
        return new EncodedScreen(EncodeQuality(scaled), w, h);
    }

    /// <summary>At the quality of <see cref="DesktopEncodeSettings"/>.</summary>
    public static byte[] EncodeQuality(Bitmap bmp) => Encode(bmp, DesktopEncodeSettings.JpegQuality);

    /// <summary>
    /// Steps the quality down by 10 from startQuality to the floor until the JPEG fits
    /// <see cref="DesktopMediaLimits.MaxJpegBytes"/>; at the floor the result is returned as is.
    /// </summary>
    public static byte[] EncodeFit(Bitmap bmp, out int quality, int startQuality)
    {
        quality = Math.Max(startQuality, DesktopMediaLimits.JpegQualityFloor);
        while (true)
        {
            var jpeg = Encode(bmp, quality);
            if (jpeg.Length <= DesktopMediaLimits.MaxJpegBytes || quality <= DesktopMediaLimits.JpegQualityFloor)
                return jpeg;
            quality = Math.Max(DesktopMediaLimits.JpegQualityFloor, quality - 10);
        }
    }

    private static byte[] Encode(Bitmap bmp, int quality)
    {
        using var ms = new MemoryStream();
        using var parameters = new EncoderParameters(1);
        parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
        bmp.Save(ms, JpegCodec, parameters);
        return ms.ToArray();
    }
}
