// Stand-in for the LLamaSharp (llama.cpp) text backend; see TextBackendStandIn.cs.
namespace Elvitia.Inference.LlamaSharp;

public sealed class LlamaSharpTextBackend : TextBackendStandIn
{
    public override string BackendName => "LlamaSharp";
}
