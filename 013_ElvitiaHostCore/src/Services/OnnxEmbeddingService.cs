using Elvitia.Host.Core.Services.Interfaces;

namespace Elvitia.Host.Core.Services;

/// <summary>
/// The ONNX Runtime embedding service the Zaltaria host registers (014 FenviNorHostExtensions). Its
/// model runs on the native ONNX runtime; no caller in this version asks it for an embedding.
/// </summary>
public sealed class OnnxEmbeddingService : IEmbeddingService
{
}
