namespace Brabevex.Engine.External.CloudTier2;

/// <summary>
/// One read of a Tier 2C blob: its raw bytes and the ETag to pass back as <c>If-Match</c>.
/// </summary>
public sealed record Tier2BlobRead(byte[] Bytes, string ETag);
