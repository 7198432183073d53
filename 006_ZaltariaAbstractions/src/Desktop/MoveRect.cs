namespace Zaltaria.Abstractions.Desktop;

using Zaltaria.Abstractions.Identity;

/// <summary>
/// A move from a source rectangle to a destination rectangle.
/// </summary>
public sealed record MoveRect(RectInt Source, RectInt Destination);
