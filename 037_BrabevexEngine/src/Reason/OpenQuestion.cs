namespace Brabevex.Engine.Reason;

/// <summary>Row in the discovery queue; value equality over all fields.</summary>
public sealed record OpenQuestion(
    int Id,
    string Question,
    string ClaimType,
    string SourceGuidance,
    int Priority,
    int Novelty,
    OpenQuestionStatus Status);
