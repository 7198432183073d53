/*
 * One sense of a compound token: a byte id, an editable label, and a keyed centroid list that
 * starts empty.
 */
using Brabevex.Engine.Tokens;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Tokens;

/// <summary>Sense attached to a compound token.</summary>
public sealed class Sense
{
    public byte Id { get; }
    public string Label { get; set; }
    public List<KeyedWeight> CentroidKeyed { get; }
    public Sense(byte id, string label)
    {
        Id = id;
        Label = label;
        CentroidKeyed = new List<KeyedWeight>();
    }
}
