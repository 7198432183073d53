namespace Brabevex.Engine.Concepts;

/// <summary>
/// A concept with its preferred surface and every surface form bound to it.
/// </summary>
public sealed record class ConceptEntry(ConceptId Id,
                                        string PreferredSurface,
                                        IReadOnlyList<SurfaceForm> Surfaces,
                                        ConceptKind Kind = ConceptKind.Common);

/// <summary>Surface string bound to a concept, with optional language tag for disambiguation.</summary>
public sealed record class SurfaceForm(string Surface, string? Lang = null, string? Display = null);
