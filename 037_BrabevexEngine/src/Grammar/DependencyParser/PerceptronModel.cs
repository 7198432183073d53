/*
 * Loads a binary perceptron model and scores feature strings against it. Load reads the
 * four-character tag, a label count with that many length-prefixed strings, a float scale, and a
 * bucket count. Each bucket then holds a 64-bit feature hash, a one-byte link count, and that many
 * pairs of a head byte and an int16 weight. Score hashes each feature with FeatHash.Of, so this
 * hashing must match the one used to write the file.
 */
using global::System.Buffers.Binary;

namespace Brabevex.Engine.Grammar.DependencyParser
{
    /// <summary>
    /// Reader for the binary model format: weights stored as int16 at the recorded scale.
    /// Lookup maps the 64-bit feature hash to its weight links.
    /// </summary>
    internal sealed class PerceptronModel
    {
        private readonly string[] _labels;
        private readonly Dictionary<string, int> _labelId;
        /// <summary>
        /// A head index is at most 255, since it is read as a byte.
        /// </summary>
        private readonly Dictionary<ulong, (int Head, float Weight)[]> _weights;

        private PerceptronModel(string[] labels, Dictionary<ulong, (int, float)[]> weights)
        {
            _labels = labels;
            _weights = weights;
            _labelId = new Dictionary<string, int>(labels.Length);
            // A repeated label keeps the id of its last occurrence.
            for (var i = 0; i < labels.Length; i++) _labelId[labels[i]] = i;
        }

        public IReadOnlyList<string> Labels => _labels;
        public int LabelCount => _labels.Length;
        public string Label(int id) => _labels[id];
        /// <summary>
        /// Returns -1 for a label the model does not have.
        /// </summary>
        public int LabelId(string label) => _labelId.TryGetValue(label, out var id) ? id : -1;

        public static PerceptronModel Load(Stream stream)
        {
            // Disposing the reader also closes the stream that was passed in.
            using var br = new BinaryReader(stream);
            var magic = new string(br.ReadChars(4));
            if (magic != "TLP1") throw new InvalidDataException($"unexpected model magic '{magic}'");
            var nLabels = br.ReadInt32();
            var labels = new string[nLabels];
            for (var i = 0; i < nLabels; i++) labels[i] = br.ReadString();
            var scale = br.ReadSingle();
            var nBuckets = br.ReadInt32();
            var weights = new Dictionary<ulong, (int, float)[]>(nBuckets);
            for (var i = 0; i < nBuckets; i++)
            {
                var hash = br.ReadUInt64();
                var nLink = br.ReadByte();
                var links = new (int, float)[nLink];
                for (var j = 0; j < nLink; j++)
                {
                    var head = br.ReadByte();
                    var q = br.ReadInt16();
                    // Weights are dequantised on load: q = 512 at scale 256 gives 2.0.
                    links[j] = (head, q / scale);
                }
                // A hash that is repeated in the file keeps its last bucket.
                weights[hash] = links;
            }
            return new PerceptronModel(labels, weights);
        }

        /// <summary>
        /// Sums the weight links of every feature in <paramref name="feats"/> into
        /// <paramref name="outScores"/> (one slot per head position), which is cleared first.
        /// </summary>
        public void Score(IReadOnlyList<string> feats, double[] outScores)
        {
            Array.Clear(outScores);
            for (var i = 0; i < feats.Count; i++)
            {
                if (!_weights.TryGetValue(FeatHash.Of(feats[i]), out var links)) continue;
                // outScores must be longer than every head index present, or the indexing throws.
                // A feature with no bucket adds nothing.
                foreach (var (head, w) in links) outScores[head] += w;
            }
        }
    }
}
