using AlnoVio.Primitives;

namespace AlnoVio.Security;

/// <summary>
/// A statement opened a storage object that its declared effect set did not cover.
/// </summary>
/// <remarks>
/// This is the enforcement of [scope.°16–17, I29]: the declared footprint is not documentation, it is
/// the exact authority the statement received, and a vtab cannot open a backing object the statement
/// did not declare. The check is on the *grant* — the same way [scope.I16] read enforcement is on
/// the grant rather than on wherever a read happens to land.
///
/// It is a <b>fault</b>, not a clamp, and that is deliberate. The alternative is silently handing the
/// object back and letting the statement proceed, which means its result depends on a page the
/// scheduler chose not to give it — and [scope.°17]'s answer is a failure, because silence there is
/// non-determinism. An optimistic statement must therefore rediagnose against the committed catalog
/// and declare the object properly, or run exclusively. It must not be allowed to discover the
/// footprint was wrong by succeeding and then produce a number.
/// </remarks>
public sealed class UnauthorizedObjectException : System.Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="UnauthorizedObjectException"/> class.
    /// </summary>
    /// <param name="obj">The object the statement tried to open.</param>
    /// <param name="intent">The intent it asked for. A read against a write-only grant is still a violation.</param>
    public UnauthorizedObjectException(ObjectId obj, AccessIntent intent)
        : base($"object {obj.Value} was opened for {intent}, and the statement did not declare it")
    {
        // Object and Intent are set only by this constructor. The message-only constructors leave
        // them at their defaults.
        Object = obj;
        Intent = intent;
    }

    /// <summary>Initializes a new instance of the <see cref="UnauthorizedObjectException"/> class.</summary>
    /// <param name="message">The error message.</param>
    public UnauthorizedObjectException(string message)
        : base(message)
    {
    }

    /// <summary>Initializes a new instance of the <see cref="UnauthorizedObjectException"/> class.</summary>
    /// <param name="message">The error message.</param>
    /// <param name="innerException">The exception that caused this one.</param>
    public UnauthorizedObjectException(string message, System.Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>The object the statement tried to open but did not declare.</summary>
    public ObjectId Object { get; }

    /// <summary>The intent it asked for. A read against a write-only grant is still a violation.</summary>
    public AccessIntent Intent { get; }
}

/// <summary>
/// The verified, object-granular authority a statement runs under.
/// </summary>
/// <remarks>
/// This is what turns [scope.°16–17, I29] from an accounting convention into a fault. Before it, the
/// "declared" set was a statistics filter: a vtab opened whatever it pleased, and the per-statement
/// counters forwarded only the objects the caller had named — so an undeclared access left no
/// attributable trace and the declaration was whatever was convenient to write down.
///
/// A token is built once, at statement preparation, from the *verified* plan — object ids that came out
/// of the catalog and are already installed in the schema as the vtab whose open content they govern.
/// Two consequences follow from that being the only place it can be built:
///
/// <list type="bullet">
///   <item>It is unforgeable in effect. A caller cannot widen it, because there is no resident state to
///   widen; there is the plan, and the plan was diagnosed from the catalog.</item>
///   <item>It is cheap. [scope.°16] asks that authority cost <b>O(relevant objects)</b>, "validated at
///   vtab-open time". So the table is sorted once here and probed by binary search on the open path,
///   which runs per <i>source scan</i>, not per row. There is no dictionary to build, no string to
///   hash, and nothing allocated.</item>
/// </list>
///
/// Deliberately, a denial is one comparison; there is no per-object result cache. The "cached
/// per-object authority decisions [scope.°16]" are the token itself — the decision was made once, when
/// the token was granted, and every open after that is paying for a lookup, not for a decision.
/// </remarks>
public readonly struct AccessToken : System.IEquatable<AccessToken>
{
    /// <summary>
    /// Each array is a sorted set with no duplicates, and null stands for the empty set. Contains
    /// relies on both.
    /// </summary>
    private readonly uint[] _readable;
    private readonly uint[] _writable;
    /// <summary>
    /// When this is set, the arrays are null and Allows never looks at them.
    /// </summary>
    private readonly bool _isSystem;

    private AccessToken(uint[] readable, uint[] writable, bool isSystem)
    {
        _readable = readable;
        _writable = writable;
        _isSystem = isSystem;
    }

    /// <summary>A token that authorises nothing. The default prepares access to no storage object.</summary>
    public static AccessToken None => default;

    /// <summary>Authorises exactly the given objects: <paramref name="readable"/> for
    /// <see cref="AccessIntent.Read"/>, <paramref name="writable"/> for writes — and a write grant also
    /// covers a read, because a statement that writes an object necessarily reads it.</summary>
    /// <param name="readable">The objects the statement may read.</param>
    /// <param name="writable">The objects the statement may write.</param>
    /// <returns>An access token grant.</returns>
    public static AccessToken Grant(
        System.Collections.Generic.IEnumerable<ObjectId> readable,
        System.Collections.Generic.IEnumerable<ObjectId> writable)
    {
        global::System.ArgumentNullException.ThrowIfNull(readable);
        global::System.ArgumentNullException.ThrowIfNull(writable);

        // Each list is packed on its own. An object in both lists appears in both arrays, which is
        // harmless because a write grant already covers a read.
        return new AccessToken(Pack(readable), Pack(writable), isSystem: false);
    }

    /// <summary>Like <see cref="Grant(System.Collections.Generic.IEnumerable{ObjectId}, System.Collections.Generic.IEnumerable{ObjectId})"/>, but for a prepared plan: there are no enumerators and no lambdas on that path.</summary>
    /// <param name="readable">The objects the statement may read.</param>
    /// <param name="writable">The objects the statement may write.</param>
    /// <returns>An access token grant.</returns>
    public static AccessToken Grant(System.ReadOnlySpan<ObjectId> readable, System.ReadOnlySpan<ObjectId> writable)
        => new(Pack(readable), Pack(writable), isSystem: false);

    /// <summary>The storage layer's own access class: administrative reads of the catalog and of
    /// statistics, which no statement's footprint could usefully enumerate. Reserved — a statement is
    /// never prepared under it, so widening a grant into a prepared statement's authority is not
    /// reachable.</summary>
    public static AccessToken System { get; } = new(null, null, isSystem: true);

    /// <summary>
    /// Duplicates are removed before sorting. For example, [7, 3, 7, 5] packs to [3, 5, 7].
    /// </summary>
    private static uint[] Pack(System.Collections.Generic.IEnumerable<ObjectId> objects)
    {
        // Deduplicate by sorting. A footprint names an object once per parameter slot that reaches
        // it, and a batch can name one twenty times; the search wants a sorted *set*, not a list.
        var packed = objects.Select(o => o.Value).Distinct().Order().ToArray();
        // An empty set packs to null rather than an empty array, so it matches the fields of None.
        return packed.Length == 0 ? null! : packed;
    }

    private static uint[] Pack(System.ReadOnlySpan<ObjectId> objects)
    {
        // Returning null for an empty span keeps this overload's result identical to the
        // enumerable overload.
        if (objects.Length == 0)
        {
            return null!;
        }

        // Sort in place by an insertion into each value's ordered position. A plan names a handful of
        // objects, so the ordered array plus a binary search beats a hash table both ways: no
        // allocation to build it, no hashing, and cache lines that stay put.
        var packed = new uint[objects.Length];
        // n counts the distinct values placed so far, and packed[..n] stays sorted after every
        // step.
        var n = 0;

        foreach (var id in objects)
        {
            var value = id.Value;
            var at = n;

            // This scans left from the filled end for the insertion point. A value equal to the
            // new one therefore ends up immediately left of at.
            while (at > 0 && packed[at - 1] > value)
            {
                at--;
            }

            // The scan stops at the first element no greater than value, so a duplicate can only
            // be at at - 1.
            if (at > 0 && packed[at - 1] == value)
            {
                continue; // Named twice; the set keeps it once.
            }

            // The tail is shifted right by one to open the slot. For example, inserting 5 into [3,
            // 7] moves 7 over and gives [3, 5, 7].
            for (var i = n; i > at; i--)
            {
                packed[i] = packed[i - 1];
            }

            packed[at] = value;
            n++;
        }

        // A new array is allocated only when duplicates were dropped. For example, [7, 3, 7] gives
        // n = 2 and returns a fresh [3, 7].
        return n == packed.Length ? packed : packed[..n];
    }

    /// <summary>Whether the token authorises opening <paramref name="obj"/> for <paramref name="intent"/>.</summary>
    /// <param name="obj">The object to open.</param>
    /// <param name="intent">The intent it is opened for.</param>
    /// <returns><c>true</c> when authorised; otherwise <c>false</c>.</returns>
    public bool Allows(ObjectId obj, AccessIntent intent)
    {
        // The System token allows every intent on every object, writes included.
        if (_isSystem)
        {
            return true;
        }
        // A write grant covers any intent, so it is checked first.
        if (Contains(_writable, obj))
        {
            return true;
        }
        // A read grant satisfies only AccessIntent.Read. Any other intent needs the object in the
        // write set.
        return intent == AccessIntent.Read && Contains(_readable, obj);
    }

    /// <summary>Faults unless <see cref="Allows(ObjectId, AccessIntent)"/> holds.</summary>
    /// <param name="obj">The object to open.</param>
    /// <param name="intent">The intent it is opened for.</param>
    public void Demand(ObjectId obj, AccessIntent intent)
    {
        if (!Allows(obj, intent))
        {
            throw new UnauthorizedObjectException(obj, intent);
        }
    }

    /// <summary>
    /// A null array is the empty set and allows nothing.
    /// </summary>
    private static bool Contains(uint[] objects, ObjectId obj)
    {
        if (objects is null)
        {
            return false;
        }

        // BinarySearch requires ascending order, which both Pack overloads guarantee.
        return global::System.Array.BinarySearch(objects, obj.Value) >= 0;
    }

    /// <summary>
    /// The arrays are compared by reference, not by contents. Two separate grants of the same ids
    /// compare unequal, while Grant of two empty lists equals None because all its fields are null
    /// or false.
    /// </summary>
    public bool Equals(AccessToken other)
        => _isSystem == other._isSystem && _readable == other._readable && _writable == other._writable;

    public override bool Equals(object? obj) => obj is AccessToken other && Equals(other);

    /// <summary>
    /// The hash uses the same array references as Equals, so equal tokens hash alike.
    /// </summary>
    public override int GetHashCode() => global::System.HashCode.Combine(_isSystem, _readable, _writable);

    public static bool operator ==(AccessToken left, AccessToken right) => left.Equals(right);

    public static bool operator !=(AccessToken left, AccessToken right) => !left.Equals(right);
}
