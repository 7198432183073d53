namespace Brabevex.Engine.Substrate;

/// <summary>
/// One thing the engine was asked to do and could not (kind + subject), with the first detail
/// seen, how often it was hit, and whether it may be published (<see cref="SourceClass.Public"/>).
/// </summary>
public sealed record CapabilityGap(string Kind, string Subject, string Detail, int Hits, SourceClass Provenance);
