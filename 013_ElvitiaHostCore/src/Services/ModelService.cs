using Elvitia.Host.Core.Models;
using Elvitia.Host.Core.Services.Interfaces;
using Elvitia.Inference.Interfaces;
using Elvitia.Inference.Models;
using Elvitia.Protos.V1;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Elvitia.Host.Core.Services;

/// <summary>
/// The models named in the settings: where their files live, fetching shard files, and loading
/// them through the text backend each one names.
/// </summary>
public class ModelService
{
    private readonly ISettingsService _settings;
    private readonly IServiceProvider _services;
    private readonly ILogger<ModelService> _logger;
    private readonly object _gate = new();
    private List<LocalModel> _localModels = new();

    public ModelService(ISettingsService settings, IServiceProvider services, ILogger<ModelService> logger)
    {
        _settings = settings;
        _services = services;
        _logger = logger;
    }

    /// <summary>Every model slot from the settings, loaded or not.</summary>
    public IReadOnlyList<LocalModel> LocalModels
    {
        get { lock (_gate) return _localModels.ToList(); }
    }

    /// <summary>The slot flagged default, else the first one; null when the settings name no model.</summary>
    public LocalModel? Default
    {
        get
        {
            var models = LocalModels;
            return models.FirstOrDefault(m => m.AIModel.IsDefault) ?? models.FirstOrDefault();
        }
    }

    /// <summary>The folder model files are kept in: the settings' folder, else "models" under the root folder.</summary>
    public string GetModelFolder()
    {
        var configured = _settings.Settings.Model?.ModelFolderPath;
        var folder = string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(_settings.GetRootFolder(), "models")
            : configured;
        Directory.CreateDirectory(folder);
        return folder;
    }

    public string ResolveModelFilePath(string modelFileName) => Path.Combine(GetModelFolder(), modelFileName);

    /// <summary>The folder holding the shard files of one model, e.g. models/shards/llama-8b for "llama-8b.gguf".</summary>
    public string GetShardDirectory(string modelFileName)
    {
        var dir = Path.Combine(GetModelFolder(), "shards", Path.GetFileNameWithoutExtension(modelFileName));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Downloads each named shard from <paramref name="baseUrl"/>/name into the model's shard
    /// directory, and the model's ".header" file when it is not there yet.
    /// </summary>
    public async Task DownloadModelShardsAsync(string baseUrl, IEnumerable<string> shardFileNames, string modelFileName, CancellationToken cancellationToken)
    {
        var shardDir = GetShardDirectory(modelFileName);
        var names = shardFileNames.ToList();
        var header = modelFileName + ".header";
        if (!File.Exists(Path.Combine(shardDir, header)))
            names.Add(header);

        using var http = new HttpClient();
        foreach (var name in names)
        {
            var url = baseUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(name);
            var target = Path.Combine(shardDir, name);
            var partial = target + ".part";
            _logger.LogInformation("Downloading shard {Name} from {Url}", name, url);
            using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var file = File.Create(partial);
                await source.CopyToAsync(file, cancellationToken);
            }
            File.Move(partial, target, overwrite: true);
        }
    }

    /// <summary>
    /// Checks that every enabled model's file is in the model folder. The settings carry no
    /// download address, so a missing file is reported, not fetched.
    /// </summary>
    public Task DownloadRequiredModelsAsync(bool showProgress)
    {
        foreach (var model in EnabledModels())
        {
            if (string.IsNullOrWhiteSpace(model.FileName)) continue;
            var path = ResolveModelFilePath(model.FileName);
            if (File.Exists(path)) continue;
            _logger.LogWarning("Model {Name}: file {Path} is missing and the settings name no download source.", model.Name, path);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds the slots from the settings and loads each enabled, load-at-startup model through
    /// its backend (keyed by <c>Backend.BackendEngine</c>, else the default text backend). A model
    /// that fails to load keeps a slot with no handle.
    /// </summary>
    public void LoadModels()
    {
        UnloadAll();
        var slots = new List<LocalModel>();
        foreach (var model in EnabledModels())
        {
            var slot = new LocalModel(model);
            slots.Add(slot);
            if (!model.LoadAtStartup) continue;
            try
            {
                LoadAsync(slot).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Model {Name} failed to load.", model.Name);
            }
        }
        lock (_gate) _localModels = slots;
    }

    /// <summary>Adds the model to the settings (replacing one with the same id) and saves them.</summary>
    public async Task AddModelAsync(AIModel model)
    {
        var models = _settings.Settings.Model.Models;
        var existing = models.FirstOrDefault(m => m.Id == model.Id);
        if (existing is not null) models.Remove(existing);
        models.Add(model);
        await _settings.SaveAsync();
    }

    /// <summary>
    /// Unloads the model matching the id, name or file name, drops it from the settings and
    /// deletes its file. False when no model matches.
    /// </summary>
    public async Task<bool> RemoveModelAsync(string? modelId, string? modelName, string? fileName)
    {
        bool Matches(AIModel m) =>
            (!string.IsNullOrEmpty(modelId) && m.Id == modelId)
            || (!string.IsNullOrEmpty(modelName) && string.Equals(m.Name, modelName, StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrEmpty(fileName) && string.Equals(m.FileName, fileName, StringComparison.OrdinalIgnoreCase));

        var model = _settings.Settings.Model.Models.FirstOrDefault(Matches);
        if (model is null) return false;

        lock (_gate)
        {
            foreach (var slot in _localModels.Where(s => Matches(s.AIModel)).ToList())
            {
                Unload(slot);
                _localModels.Remove(slot);
            }
        }
        _settings.Settings.Model.Models.Remove(model);
        await _settings.SaveAsync();

        if (!string.IsNullOrWhiteSpace(model.FileName))
        {
            var path = ResolveModelFilePath(model.FileName);
            if (File.Exists(path)) File.Delete(path);
        }
        return true;
    }

    private IEnumerable<AIModel> EnabledModels() =>
        (_settings.Settings.Model?.Models ?? Enumerable.Empty<AIModel>()).Where(m => m.Enabled).ToList();

    private async Task LoadAsync(LocalModel slot)
    {
        var model = slot.AIModel;
        var engine = model.Backend?.BackendEngine;
        var backend = string.IsNullOrWhiteSpace(engine)
            ? _services.GetService<ITextInferenceBackend>()
            : _services.GetKeyedService<ITextInferenceBackend>(engine);
        if (backend is null)
        {
            _logger.LogWarning("Model {Name}: no text backend {Engine} is registered.", model.Name, engine ?? "(default)");
            return;
        }

        string? filePath = null;
        if (!string.IsNullOrWhiteSpace(model.FileName))
        {
            filePath = ResolveModelFilePath(model.FileName);
            if (!File.Exists(filePath))
            {
                _logger.LogWarning("Model {Name}: file {Path} is missing; not loaded.", model.Name, filePath);
                return;
            }
        }

        slot.ModelHandle = await backend.LoadModelAsync(new ModelLoadRequest { ModelId = model.Id, FilePath = filePath });
        slot.Backend = backend;
        _logger.LogInformation("Model {Name} loaded by {Backend}.", model.Name, backend.BackendName);
    }

    private void UnloadAll()
    {
        lock (_gate)
        {
            foreach (var slot in _localModels) Unload(slot);
            _localModels = new();
        }
    }

    private static void Unload(LocalModel slot)
    {
        if (slot.ModelHandle is not null)
        {
            if (slot.Backend is not null) slot.Backend.UnloadModel(slot.ModelHandle);
            else slot.ModelHandle.Dispose();
        }
        slot.ModelHandle = null;
    }
}
