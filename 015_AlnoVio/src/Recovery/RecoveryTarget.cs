/*
 * Describes where a recovery replay stops: one of five kinds, each carrying at most one meaningful
 * value. Only the static factories build instances, so a target's kind and the field it uses
 * always agree, and ToString renders it for messages.
 */
using AlnoVio.Primitives;

namespace AlnoVio.Recovery;

/// <summary>
/// What a recovery stops at.
/// </summary>
public enum RecoveryTargetKind
{
    Latest,
    Time,
    Lsn,
    Xid,
    RestorePoint,
}

public readonly record struct RecoveryTarget
{
    public RecoveryTargetKind Kind { get; }

    /// <summary>The instant for <see cref="RecoveryTargetKind.Time"/>, in UTC ticks.</summary>
    public long Ticks { get; }

    public Lsn Lsn { get; }

    public Xid Xid { get; }

    public string? Name { get; }

    /// <summary>
    /// The fields a kind does not use are held at Invalid, zero or null, so record equality
    /// compares two targets of the same kind only by their one meaningful value.
    /// </summary>
    private RecoveryTarget(RecoveryTargetKind kind, long ticks, Lsn lsn, Xid xid, string? name)
    {
        Kind = kind;
        Ticks = ticks;
        Lsn = lsn;
        Xid = xid;
        Name = name;
    }

    public static RecoveryTarget Latest { get; } = new(
        RecoveryTargetKind.Latest, 0, Lsn.Invalid, Xid.Invalid, null);

    /// <summary>
    /// Only the UTC ticks are kept, so the offset is dropped: 12:00 at +02:00 is stored as 10:00
    /// UTC, and ToString prints it back with a zero offset.
    /// </summary>
    public static RecoveryTarget AtTime(DateTimeOffset instant)
        => new(RecoveryTargetKind.Time, instant.UtcTicks, Lsn.Invalid, Xid.Invalid, null);

    public static RecoveryTarget AtLsn(Lsn lsn)
        => new(RecoveryTargetKind.Lsn, 0, lsn, Xid.Invalid, null);

    public static RecoveryTarget AtXid(Xid xid)
        => new(RecoveryTargetKind.Xid, 0, Lsn.Invalid, xid, null);

    /// <summary>
    /// A null or empty name throws an ArgumentException before any target is built.
    /// </summary>
    public static RecoveryTarget AtRestorePoint(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        return new(RecoveryTargetKind.RestorePoint, 0, Lsn.Invalid, Xid.Invalid, name);
    }

    public override string ToString() => Kind switch
    {
        RecoveryTargetKind.Latest => "latest",
        RecoveryTargetKind.Time => $"time {new DateTimeOffset(Ticks, TimeSpan.Zero):O}",
        RecoveryTargetKind.Lsn => $"lsn {Lsn}",
        RecoveryTargetKind.Xid => $"xid {Xid.Value}",
        RecoveryTargetKind.RestorePoint => $"restore point '{Name}'",
        _ => Kind.ToString(),
    };
}
