namespace Brabevex.Engine.Compose.Shape;

using Brabevex.Engine.Substrate;
using Brabevex.Engine.Substrate.GrammarTriples;

/// <summary>
/// The structural signature of a grammar triple: its relation, whether it carries an object,
/// a bucketed modifier count (0, 1, 2, or 3 and more), and whether it carries a subordinate
/// clause. Shapes order by their <see cref="Tag"/> string.
/// </summary>
public readonly record struct Shape(TripleRelation Relation, bool HasObject, byte ModBucket, bool HasSubord)
    : System.IComparable<Shape>
{
    /// <summary>
    /// Derives the shape of <paramref name="r"/>. Modifiers are stored pipe-joined, so their
    /// count is one more than the number of pipes; an empty join counts as none. The record
    /// carries no subordination, so <see cref="HasSubord"/> stays false.
    /// </summary>
    /// <exception cref="System.ArgumentNullException"><paramref name="r"/> is null.</exception>
    public static Shape FromRecord(Record r)
    {
        System.ArgumentNullException.ThrowIfNull(r);
        // Pipes plus one gives the modifier count: "a|b|c" has two pipes and counts 3, while an
        // empty join counts 0 rather than 1.
        var modifierCount = r.ModifiersJoined.Length == 0 ? 0 : CountPipes(r.ModifiersJoined) + 1;
        // Counts from 3 upward share bucket 3, so 3 and 7 modifiers have the same shape; the cast
        // to byte is safe because the value never exceeds 3.
        var bucket = (byte)System.Math.Min(3, modifierCount);
        // Subordination is always false here, so a shape built from a record never has the "+sub"
        // tag.
        return new Shape(r.Relation, r.Obj is not null, bucket, false);
    }

    /// <summary>
    /// A compact tag for the shape, e.g. <c>IsA+obj+mod1</c>: the relation name followed by
    /// <c>+obj</c>, the modifier bucket (<c>+mod1</c>, <c>+mod2</c>, <c>+mod3+</c>) and <c>+sub</c>
    /// where they apply.
    /// </summary>
    public string Tag()
    {
        var relation = Relation.ToString();
        var obj = HasObject ? "+obj" : string.Empty;
        var mods = ModBucket switch
        {
            0 => string.Empty,
            1 => "+mod1",
            2 => "+mod2",
            _ => "+mod3+",
        };
        var sub = HasSubord ? "+sub" : string.Empty;
        // Tags are compared ordinally only if the caller's culture happens to allow it; CompareTo
        // uses the culture-sensitive string comparison, so ordering between shapes can differ
        // across cultures.
        return relation + obj + mods + sub;
    }

    /// <summary>Compares two shapes by their <see cref="Tag"/> strings.</summary>
    public int CompareTo(Shape other) => Tag().CompareTo(other.Tag());

    private static int CountPipes(string s)
    {
        var count = 0;
        foreach (var c in s)
        {
            if (c == '|') count++;
        }
        return count;
    }
}
