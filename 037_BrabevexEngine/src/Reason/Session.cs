using System.Text;

namespace Brabevex.Engine.Reason;

/// <summary>
/// Per-session state on the reasoning loop. Persists across turns within
/// a single CLI session.
/// </summary>
public sealed class Session
{
    public List<Turn> Turns { get; } = new();
    public List<UserFact> Facts { get; } = new();
    public List<UserFact> Goals { get; } = new();
    public List<string> RecentTopics { get; } = new();

    /// <summary>Recent-topics cap.</summary>
    public const int RecentTopicsCap = 8;

    public void RecordUserFact(UserFact fact)
    {
        ArgumentNullException.ThrowIfNull(fact);
        // Goal intents go to Goals and every other intent to Facts, so each fact lands in exactly
        // one list.
        if (fact.Intent == Intent.Goal) Goals.Add(fact);
        else Facts.Add(fact);
    }

    public void PushRecentTopic(string subject)
    {
        if (string.IsNullOrEmpty(subject)) return;
        // Case-insensitive removal before the append moves a repeated topic to the newest slot
        // instead of keeping a duplicate. The stored casing becomes the latest spelling.
        RecentTopics.RemoveAll(t => string.Equals(t, subject, StringComparison.OrdinalIgnoreCase));
        RecentTopics.Add(subject);
        while (RecentTopics.Count > RecentTopicsCap) RecentTopics.RemoveAt(0);
    }

    /// <summary>
    /// Forces the session topic to <paramref name="subject"/> through
    /// the same recency bookkeeping a resolved turn uses, used by the
    /// sense-repair path to apply a user correction. A direct field
    /// assignment would reach <see cref="LastResolvedSubject"/> but
    /// skip <see cref="RecentTopics"/>, letting a corrected sense
    /// silently lose to an older topic in pronoun resolution. No-op on
    /// empty or whitespace input.
    /// </summary>
    public void OverrideTopic(string subject)
    {
        // Null throws, while empty or whitespace input returns quietly. The topic is stored
        // trimmed, so "  Dog (canine) " becomes "Dog (canine)".
        ArgumentNullException.ThrowIfNull(subject);
        string trimmed = subject.Trim();
        if (trimmed.Length == 0) return;
        LastResolvedSubject = trimmed;
        PushRecentTopic(trimmed);
    }

    /// <summary>
    /// Clears every piece of conversational state, including any pending offers and the ambiguity.
    /// AccountId, Tier, IsAdmin, ShowInsights, UseAccountBrain, StorageCapBytes and the auth
    /// session key are left as they are, so identity and settings survive a reset.
    /// </summary>
    public void Reset()
    {
        Turns.Clear();
        Facts.Clear();
        Goals.Clear();
        RecentTopics.Clear();
        SaidSentences.Clear();
        LastResolvedSubject = null;
        LastEffectivePrompt = null;
        LastAmbiguity = null;
        LastInferences = Array.Empty<Tracing.InferenceRecord>();
        LastResearchQueries = 0;
        LastResearchFetches = 0;
        PendingFormProposal = null;
        PendingToolInvoke = null;
        PendingCommandConfirm = null;
        PendingLoginEmail = null;
        BriefMode = false;
        PreferShortAnswers = false;
        Register = Compose.Register.Standard;
        TurnAffect = UserAffect.Neutral;
        LastAffect = UserAffect.Neutral;
        CapabilityGapRecordedThisTurn = false;
        LastRecordedGapKind = null;
        LastRecordedGapSubject = null;
        // Research brainstorm chat (P5-SEA Stage 10): cleared so a prior
        // topic's brainstorm breakdown cannot spill into a new topic's
        // reply.
        LastBrainstorm = null;
        PendingQuantity = null;
        LastUnderstoodIntent = null;
        LastQaFrameSelection = null;
        OpenUserNeed = null;
    }

    /// <summary>The last CONFIRMED QA frame selection — the (plan key,
    /// topic) a confirmation delivered against. Null when no QA frame plan
    /// has been confirmed this session. Cleared by <see cref="Reset"/> at
    /// each test boundary.</summary>
    public Reason.QaFrames.QaFrameSelection? LastQaFrameSelection { get; set; }
    public string? OpenUserNeed { get; set; }
    public Reason.Quantities.PendingQuantity? PendingQuantity { get; set; }
    public UnderstoodIntent? LastUnderstoodIntent { get; set; }
    /// <summary>
    /// Stage 10 research brainstorm chat: the current topic's structured
    /// sub-theme breakdown (Reason.Brainstorm.BrainstormBreakdown).
    /// Session-scoped (reset at Reset()) — not part of
    /// Decoder.DecodeRequest.
    /// </summary>
    public Brainstorm.BrainstormBreakdown? LastBrainstorm { get; set; }
    public string? LastResolvedSubject { get; set; }
    public string? LastEffectivePrompt { get; set; }
    /// <summary>
    /// When true (<c>-s</c> / <c>--short</c>) every answer is forced
    /// onto the one-sentence path regardless of surface. Different
    /// from <see cref="PreferShortAnswers"/>, which is tier-derived.
    /// </summary>
    public bool BriefMode { get; set; }
    /// <summary>
    /// Interaction-penalty slice 0 (user-deep doc §3). True when the
    /// session's tier penalizes verbose delivery (free):
    /// <see cref="DecodeRoute"/> renders only the primary answer as
    /// prose, and the Engine derives Level-1 depth from it. Set per
    /// turn by <see cref="ReasoningEngine.RespondToTurn"/> from
    /// <c>Subscription.PrefersShortAnswers(Tier)</c>.
    /// </summary>
    public bool PreferShortAnswers { get; set; }

    /// <summary>
    /// The REGISTER this turn's prose renders at — the tier-derived FLOOR.
    /// The Engine sets it per turn from <c>Subscription.RegisterFor(Tier)</c>
    /// (<see cref="ReasoningEngine.RespondToTurn"/>), exactly like
    /// <see cref="PreferShortAnswers"/>.
    /// </summary>
    public Brabevex.Engine.Compose.Register Register { get; set; } = Compose.Register.Standard;

    /// <summary>
    /// The tone (<see cref="UserAffect"/>) shown ON this turn by the
    /// offering surface (cli/web); set at read time by
    /// <see cref="ReasoningEngine.RespondToTurn"/> (falls back to the
    /// sentence's own tone). Register-phrase selection reads it.
    /// Carries no rendered text — out of the reproducibility signature
    /// (GROUND_TRUTH §8).
    /// </summary>
    public UserAffect TurnAffect { get; set; } = UserAffect.Neutral;

    /// <summary>
    /// The tone of the PREVIOUS turn as shown on the offering surface —
    /// the second Reason context key the register-phrase co-selector
    /// reads (copy §4). Carried from <see cref="TurnAffect"/> at the
    /// start of each <see cref="ReasoningEngine.RespondToTurn"/> pass.
    /// Carries no rendered text — out of the reproducibility signature
    /// (GROUND_TRUTH §8).
    /// </summary>
    public UserAffect LastAffect { get; set; } = UserAffect.Neutral;

    /// <summary>
    /// In-session subject ambiguity (Ambiguity Design Rule 1.1):
    /// non-null for exactly one turn after a subject-shaped prompt
    /// carrying multiple homograph senses was posed; the next turn's
    /// affirmative confirmation or sense-naming answer resolves
    /// <see cref="SubjectAmbiguity.Assumed"/> or one of
    /// <see cref="SubjectAmbiguity.Alternatives"/>
    /// (Reason/AmbiguityResolution), and
    /// <see cref="SenseRepair"/> may apply a stated correction
    /// (including a bare parenthetical sense answer such as
    /// "dachshund") before question-understanding.
    /// </summary>
    public SubjectAmbiguity? LastAmbiguity { get; set; }

    public int LastResearchQueries { get; set; }
    public int LastResearchFetches { get; set; }

    /// <summary>A user-requested form output awaiting the user's word.</summary>
    public FormProposal? PendingFormProposal { get; set; }

    /// <summary>A tool invocation offered and awaiting confirmation.</summary>
    public PendingToolInvoke? PendingToolInvoke { get; set; }

    /// <summary>A command awaiting the user's confirmation.</summary>
    public Commands.PendingCommandConfirm? PendingCommandConfirm { get; set; }

    public bool CapabilityGapRecordedThisTurn { get; set; }
    public string? LastRecordedGapKind { get; set; }
    public string? LastRecordedGapSubject { get; set; }

    public bool ShowInsights { get; set; } = true;

    // ---------- Account identity + brain (SIO) ----------

    /// <summary>
    /// Account identity (SIO Step 1). The session is identified by
    /// email-with-OTP; the session holds the email only AFTER
    /// <c>Brabevex.Engine.Surfaces.AccountSession.TryVerifyAndSignIn</c>
    /// has accepted a sent code, and is cleared by Logout.
    /// </summary>
    public string? AccountId { get; set; }

    /// <summary>The subscription tier.</summary>
    public SubscriptionTier Tier { get; set; }

    /// <summary>(SIO Step 1) The email a login attempt was sent to,
    /// awaiting its OTP. Cleared on success/failure/logout.</summary>
    public string? PendingLoginEmail { get; set; }

    /// <summary>(SIO session identity) The per-LOGIN-SESSION identity used where
    /// account-scoped work needs an id with an owning login. Lazily minted
    /// random and never reused. It only names this session locally.</summary>
    public string AuthSessionKey
    {
        get
        {
            // Minted on first read and kept for the life of this object. Reset does not clear it,
            // so the key stays the same across resets.
            _authSessionKey ??= Guid.NewGuid().ToString("N");
            return _authSessionKey;
        }
    }

    private string? _authSessionKey;

    /// <summary>True for the configured superuser (SUPERUSER_EMAIL).</summary>
    public bool IsAdmin { get; set; }

    /// <summary>
    /// Storage cap in bytes for the "Learn on pictures" interest store:
    /// a caller-supplied budget, default effectively unlimited so
    /// pure-engine hosts are unaffected.
    /// </summary>
    public long StorageCapBytes { get; set; } = long.MaxValue;

    /// <summary>
    /// (SIO Step 1). Per-session toggle: layer the logged-in account's
    /// encrypted brain under the shared substrate for reasoning reads.
    /// Default on; turning it off runs substrate-only reasoning.
    /// </summary>
    public bool UseAccountBrain { get; set; } = true;
    public IReadOnlyList<Tracing.InferenceRecord> LastInferences { get; set; } = Array.Empty<Tracing.InferenceRecord>();

    /// <summary>
    /// Ambiguity Design Rule 1.0 "Never repeat": hashes of every
    /// sentence this session has emitted. SessionDecodeContext folds
    /// it into the decode candidate pools' seen-sets, so an answer /
    /// push-back / question candidate is never emitted twice in one
    /// session, and the session still answers after a title is
    /// exhausted. Cleared by <see cref="Reset"/> at each test boundary.
    /// Out of the reproducibility signature (GROUND_TRUTH §8).
    /// </summary>
    public HashSet<ulong> SaidSentences { get; } = new();

    /// <summary>
    /// Records <paramref name="response"/>'s sentences into
    /// <see cref="SaidSentences"/> so this session's
    /// "Never repeat" memory covers every reply surface (compose
    /// primary, brainstorm, clarification prompt — copy §6.4). Splits
    /// on sentence terminators; hashes are the same
    /// <see cref="Brabevex.Engine.Decode.SentenceHash.Compute"/> the decode
    /// pools use.
    /// </summary>
    public void RecordResponse(string response, Brabevex.Engine.Language.ILanguage language)
    {
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(language);
        foreach (var sentence in SplitResponseSentences(response, language))
            SaidSentences.Add(Brabevex.Engine.Decode.SentenceHash.Compute(sentence));
    }

    // The per-session sentence split is a LANGUAGE function. Each
    // sentence keeps its own terminator.
    private static IEnumerable<string> SplitResponseSentences(string text, Brabevex.Engine.Language.ILanguage language)
    {
        // Text after the last terminator is returned as a final sentence, so an unterminated reply
        // is still recorded.
        var current = new System.Text.StringBuilder();
        foreach (char c in text)
        {
            current.Append(c);
            if (!language.IsSentenceTerminatorChar(c)) continue;
            string sentence = current.ToString().Trim();
            // Runs of terminators such as "?!" or "..." give whitespace-only pieces, which are
            // skipped rather than hashed.
            if (sentence.Length > 0) yield return sentence;
            current.Clear();
        }
        string tail = current.ToString().Trim();
        if (tail.Length > 0) yield return tail;
    }
}
