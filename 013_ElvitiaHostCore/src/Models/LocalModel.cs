using Elvitia.Inference.Interfaces;
using Elvitia.Protos.V1;

namespace Elvitia.Host.Core.Models;

/// <summary>
/// One model slot of this host: the settings entry and, once loaded, the backend handle.
/// </summary>
public class LocalModel
{
    public LocalModel(AIModel aiModel)
    {
        AIModel = aiModel;
    }

    public AIModel AIModel { get; }

    /// <summary>Null until the model is loaded.</summary>
    public IModelHandle? ModelHandle { get; set; }

    /// <summary>The backend that loaded <see cref="ModelHandle"/>.</summary>
    public ITextInferenceBackend? Backend { get; set; }
}
