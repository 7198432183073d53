namespace Zaltaria.Abstractions.Desktop;

/// <summary>
/// One encoded image region, possibly a single chunk; ChunkIndex counts from zero below ChunkCount,
/// default one whole piece.
/// </summary>
public sealed record MediaRect(uint RectId, int X, int Y, int W, int H, string Mime, double ScaleX, double ScaleY, int SourceW, int SourceH, byte[] Bytes, int ChunkIndex = 0, int ChunkCount = 1);
