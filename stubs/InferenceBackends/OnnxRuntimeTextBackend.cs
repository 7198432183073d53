// Stand-in for the ONNX Runtime GenAI text backend; see TextBackendStandIn.cs.
namespace Elvitia.Inference.OnnxRuntime;

public sealed class OnnxRuntimeTextBackend : TextBackendStandIn
{
    public override string BackendName => "OnnxRuntimeGenAI";
}
