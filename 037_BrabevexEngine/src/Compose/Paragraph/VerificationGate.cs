namespace Brabevex.Engine.Compose.Paragraph;

/// <summary>
/// Keeps a composed sentence only when re-reading it through the extractor yields edges that the
/// subject's stored facts back (<see cref="VerifyVerdict.Backed"/>); drift and triple-less
/// sentences are rejected.
/// </summary>
public static class VerificationGate
{
    public static bool Accepts(SentenceVerifier.Context verify, string sentence, IReadOnlyList<string> subjectKeys) =>
        SentenceVerifier.VerifyComposedSentence(verify, sentence, subjectKeys) is VerifyVerdict.Backed;
}
