namespace Brabevex.Engine.Language;

/// <summary>
/// The shape of an identity or full-definition question — "what am I?", "what is X?",
/// "who is Y?", "what does Z mean?" — recognised from form and surface. Carries the subject
/// surface as the user wrote it ("your", "my", a noun phrase), a verb cue from the question
/// itself ("mean", "means"), an optional determiner ("a", "an", "the"), and an optional
/// sense cue (empty by default).
/// </summary>
public sealed record QuestionShape(string SubjectSurface, string Verb, string? Determiner = null, string SenseCue = "");
