/*
 * Carries the context the move walk uses for control moves: a user need or researchable question
 * for Clarify, a related topic for NextMove, and an expected plan-step count for fan-out sizing.
 * FromSession derives these from a session and returns the shared Empty instance when it finds
 * none of them.
 */
namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// Caller-supplied context for the execution-time move walk — how skeleton control / prose slots
/// get filled.
/// </summary>
public sealed record AFrameMoveRequest(
    string? UserNeed = null,
    int ExpectedPlanSteps = 0,
    ClarifyNeed? ClarifyNeed = null,
    string? RelatedOffer = null)
{
    public static AFrameMoveRequest Empty { get; } = new();

    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(UserNeed) && ExpectedPlanSteps <= 0 && ClarifyNeed == null
        && string.IsNullOrWhiteSpace(RelatedOffer);

    /// <summary>
    /// An open user need takes precedence. The open-question queue is serviced only when the
    /// session has no such need, so a built request holds at most one of the two. Negative step
    /// counts are stored as 0.
    /// </summary>
    public static AFrameMoveRequest FromSession(
        Session session,
        int expectedPlanSteps = 0,
        OpenQuestionQueue? openQuestions = null)
    {
        ArgumentNullException.ThrowIfNull(session);

        string? userNeed = null;
        ClarifyNeed? clarifyNeed = null;

        if (!string.IsNullOrWhiteSpace(session.OpenUserNeed))
        {
            userNeed = session.OpenUserNeed.Trim();
        }
        else if (openQuestions?.ServiceNext() is { Question: { Length: > 0 } question })
        {
            clarifyNeed = ClarifyMove.Researchable(question);
        }

        var relatedOffer = DeriveRelatedOffer(session);
        int steps = expectedPlanSteps > 0 ? expectedPlanSteps : 0;

        return userNeed == null && clarifyNeed == null && relatedOffer == null && steps <= 0
            ? Empty
            : new AFrameMoveRequest(userNeed, steps, clarifyNeed, relatedOffer);
    }

    /// <summary>
    /// Scans recent topics newest first, skipping blanks and any topic equal to the last resolved
    /// subject ignoring case. For example, topics [cats, dogs] with subject "Dogs" offer "cats".
    /// </summary>
    private static string? DeriveRelatedOffer(Session session)
    {
        string? focus = session.LastResolvedSubject;
        for (int i = session.RecentTopics.Count - 1; i >= 0; i--)
        {
            var topic = session.RecentTopics[i];
            if (string.IsNullOrWhiteSpace(topic))
                continue;
            if (focus is { Length: > 0 } && string.Equals(topic, focus, StringComparison.OrdinalIgnoreCase))
                continue;
            return topic.Trim();
        }

        return null;
    }

    /// <summary>Researchable clarify when present, else open user need.</summary>
    public ClarifyNeed? ResolveClarifyNeed()
    {
        // An explicit clarify need wins over a need built from UserNeed.
        if (ClarifyNeed != null)
            return ClarifyNeed;
        return string.IsNullOrWhiteSpace(UserNeed)
            ? null
            : ClarifyMove.UserAsymmetric(UserNeed);
    }
}
