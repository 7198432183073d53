namespace Brabevex.Engine.Grammar.DependencyParser
{
    /// <summary>
    /// FNV-1a 64 over a feature string, each CHAR contributed as its low byte then its high byte.
    /// </summary>
    internal static class FeatHash
    {
        public static ulong Of(string s)
        {
            const ulong offset = 14695981039346656037UL;
            const ulong prime = 1099511628211UL;
            var h = offset;
            foreach (var c in s)
            {
                // Low byte first, then high byte; changing this order changes every hash and
                // breaks lookups into a model trained with it.
                h = (h ^ (byte)c) * prime;
                h = (h ^ (byte)(c >> 8)) * prime;
            }
            return h;
        }
    }
}
