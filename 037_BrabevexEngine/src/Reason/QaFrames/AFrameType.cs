namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>
/// Interned frame type element.
/// An <see cref="AFrameType"/> is the canonical answer-shape prototype for a cluster
/// of QA pairs that share a single skeleton signature (slot-kind sequence).
/// </summary>
/// <remarks>
/// Equality and membership are keyed on the interned <see cref="Id"/>. The structural
/// skeleton (the slot-kind list) is frozen into the record at construction. Slots may
/// carry an optional admission <see cref="AFrameSlotDescriptor.Condition"/>.
/// </remarks>
public sealed record AFrameType
{
    private readonly string _id;
    private readonly string? _displayName;
    private readonly IReadOnlyList<AFrameSlotDescriptor> _slots;
    private readonly IReadOnlyList<AnswerSlotKind> _skeleton;
    private readonly int _occurrences;
    private readonly bool _usesMdlNonterminal;
    private readonly AFrameSourceClass _sourceClass;

    public AFrameType(
        string Id,
        IReadOnlyList<AnswerSlotKind> Skeleton,
        int Occurrences = 0,
        bool UsesMdlNonterminal = false,
        string? DisplayName = null,
        AFrameSourceClass SourceClass = AFrameSourceClass.Induced)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(Id);
        ArgumentNullException.ThrowIfNull(Skeleton);
        _id = Id;
        _displayName = DisplayName;
        _occurrences = Occurrences;
        _usesMdlNonterminal = UsesMdlNonterminal;
        _sourceClass = SourceClass;

        // Synthesise slot descriptors from the kinds with zero-based ordinals.
        int n = Skeleton.Count;
        // Copying into new arrays freezes the skeleton, so later changes to the caller's list do
        // not reach this frame.
        var kinds = new AnswerSlotKind[n];
        var descriptors = new AFrameSlotDescriptor[n];
        for (int i = 0; i < n; i++)
        {
            var k = Skeleton[i];
            kinds[i] = k;
            // Descriptors built from bare kinds carry no Condition.
            descriptors[i] = new AFrameSlotDescriptor(k, i);
        }
        _skeleton = kinds;
        _slots = descriptors;
    }

    public AFrameType(
        string Id,
        IReadOnlyList<AFrameSlotDescriptor> slots,
        int Occurrences = 0,
        bool UsesMdlNonterminal = false,
        string? DisplayName = null,
        AFrameSourceClass SourceClass = AFrameSourceClass.Induced)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(Id);
        ArgumentNullException.ThrowIfNull(slots);
        _id = Id;
        _displayName = DisplayName;
        _occurrences = Occurrences;
        _usesMdlNonterminal = UsesMdlNonterminal;
        _sourceClass = SourceClass;

        // Renumber defensively so callers that ingest upstream descriptors with
        // sparse ordinals still get a dense canonical sequence.
        int n = slots.Count;
        var normalised = new AFrameSlotDescriptor[n];
        var kinds = new AnswerSlotKind[n];
        for (int i = 0; i < n; i++)
        {
            // Null entries are rejected up front so that Slots and Skeleton always hold the same
            // number of items.
            var s = slots[i] ?? throw new ArgumentException("Slot descriptor must not be null.", nameof(slots));
            // Only descriptors with a wrong index are copied; for example, input indices 3, 7
            // become 0, 1, while any Condition is kept.
            normalised[i] = s.Index == i ? s : s with { Index = i };
            kinds[i] = s.Kind;
        }
        _slots = normalised;
        _skeleton = kinds;
    }

    /// <summary>Stable interned identifier.</summary>
    public string Id => _id;

    /// <summary>Optional human-readable name.</summary>
    public string? DisplayName => _displayName;

    /// <summary>Ordered slot-shape descriptors for the prototype answer surface.</summary>
    public IReadOnlyList<AFrameSlotDescriptor> Slots => _slots;

    /// <summary>
    /// Ordered <see cref="AnswerSlotKind"/> sequence derived from <see cref="Slots"/>.
    /// </summary>
    public IReadOnlyList<AnswerSlotKind> Skeleton => _skeleton;

    /// <summary>Number of QA pairs voted into this frame during induction.</summary>
    public int Occurrences => _occurrences;

    /// <summary>Whether the induction MDL pass uses a nonterminal for this frame.</summary>
    public bool UsesMdlNonterminal => _usesMdlNonterminal;

    /// <summary>Whether this is a curated seed or runtime-induced prototype.</summary>
    public AFrameSourceClass SourceClass => _sourceClass;

    /// <summary>True when this frame is a curated seed prototype.</summary>
    public bool IsSeed => _sourceClass == AFrameSourceClass.Seed;

    /// <summary>Stable canonical signature string (slot kinds joined by '&gt;') for codec round-trips.</summary>
    public string SkeletonSignature
    {
        get
        {
            if (_skeleton.Count == 0)
            {
                // An empty skeleton gets this marker rather than an empty string, so its signature
                // is never empty.
                return "∅";
            }

            // Names come from the enum's ToString, so renaming an AnswerSlotKind member changes
            // every stored signature.
            return string.Join('>', _skeleton.Select(static k => k.ToString()));
        }
    }

    /// <summary>
    /// Equality compares only Id, ordinally; two frames with the same Id but different slots count
    /// as equal.
    /// </summary>
    public bool Equals(AFrameType? other) => other is not null
        && string.Equals(_id, other._id, StringComparison.Ordinal);

    /// <summary>
    /// Hashes with the same ordinal comparer as Equals so hash-based lookups agree with equality.
    /// </summary>
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(_id);

    public override string ToString()
        => string.IsNullOrEmpty(_displayName)
            ? _id
            : _id + " (" + _displayName + ")";
}
