namespace Brabevex.Engine.Research;

using Brabevex.Engine.Substrate;

/// <summary>
/// One source answer for the acquisition ladder, in memory only.
///
/// <para><see cref="Source"/> names the ladder rung that actually answered.</para>
/// </summary>
public sealed record FetchResult(string Body, SourceKind Source, string Topic, string Url);
