namespace Elvitia.Inference.Interfaces;

/// <summary>One loaded pipeline stage.</summary>
public interface IPipelineHandle : IDisposable
{
    bool HasTokenizer { get; }
    bool IncludeOutputHead { get; }
    void ResetState();
    IEnumerable<int> Tokenize(string text);
    IEnumerable<int> GetStopTokenIds();
    string Detokenize(int tokenId);
    float[] ProcessActivation(int position, int tokenId, float[]? hiddenState);
}
