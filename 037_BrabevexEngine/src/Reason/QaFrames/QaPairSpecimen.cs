using System;

namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>A (question/prompt, answer) pair for directed retrieval, QA synthesis, and QA smoothing.</summary>
public sealed record QaPairSpecimen(
    string Id,
    string UserText,
    string AnswerText,
    QaSpecimenSourceClass SourceClass,
    string ProvenanceTag,
    AnswerStructure? PreparsedStructure = null)
{
    /// <summary>Provenance-scoped identifier; must be non-blank.</summary>
    public string Id { get; init; } =
        !string.IsNullOrWhiteSpace(Id) ? Id : throw new ArgumentException("Id is required.", nameof(Id));

    /// <summary>User prompt text; must be non-blank.</summary>
    public string UserText { get; init; } =
        !string.IsNullOrWhiteSpace(UserText) ? UserText : throw new ArgumentException("UserText is required.", nameof(UserText));

    /// <summary>Answer text; must be non-null.</summary>
    public string AnswerText { get; init; } = AnswerText ?? throw new ArgumentNullException(nameof(AnswerText));

    /// <summary>Provenance tag; must be non-null.</summary>
    public string ProvenanceTag { get; init; } = ProvenanceTag ?? throw new ArgumentNullException(nameof(ProvenanceTag));

    /// <summary>Factory with an ordinal id derived from provenance + trimmed user.</summary>
    public static QaPairSpecimen Create(
        string userText,
        string answerText,
        QaSpecimenSourceClass sourceClass,
        string provenanceTag,
        AnswerStructure? preparsedStructure = null)
    {
        // Validation runs before the trim, so a prompt of only whitespace is rejected here instead
        // of failing in the record's Id check.
        ArgumentException.ThrowIfNullOrWhiteSpace(userText);
        ArgumentNullException.ThrowIfNull(answerText);
        ArgumentNullException.ThrowIfNull(provenanceTag);

        var trimmedUser = userText.Trim();
        var id = provenanceTag + "\u001F" + trimmedUser;
        // UserText is stored trimmed while AnswerText is kept exactly as given.
        return new QaPairSpecimen(id, trimmedUser, answerText, sourceClass, provenanceTag, preparsedStructure);
    }

    // Bench aliases over the canonical fields; `Key` is NOT the display question.
    /// <summary>Bench alias for <see cref="UserText"/>.</summary>
    public string User => UserText;

    /// <summary>Bench alias for <see cref="AnswerText"/>.</summary>
    public string Agent => AnswerText;

    /// <summary>Bench alias for <see cref="ProvenanceTag"/> (e.g. <c>canned:CitizenshipIntent</c>).</summary>
    public string Source => ProvenanceTag;

    /// <summary>True when <see cref="SourceClass"/> is Canned.</summary>
    public bool Canned => SourceClass == QaSpecimenSourceClass.Canned;

    /// <summary>Stable key — provenance-scoped id. NOT the display question (bench contract).</summary>
    public string Key => Id;
}
