namespace Brabevex.Engine.Language;

/// <summary>
/// The shape of a binary attribute comparison — "are we the same age?", "which is taller, X
/// or Y?", "is A shorter than B?" — recognised from form and surface. Carries an axis name
/// (the surface attribute the user mentioned: "age", "height", "size"), the two operand items
/// in the user's order, and an optional degree phrase ("old enough", "tall").
/// </summary>
public sealed record RelationalAttributeShape(string Axis, string SubjectA, string SubjectB, string? DegreePhrase = null);
