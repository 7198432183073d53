using System.Reflection;
using Elvitia.Host.Core.Services;
using Elvitia.Protos.V1;
using Elvitia.SDK.Interfaces.Tools;
using Elvitia.SDK.Models.Tools;
using Microsoft.Extensions.Logging;

namespace Elvitia.Host.Core.Tools;

/// <summary>
/// The tools this host can run: every <see cref="IElvitiaTool"/> class with a parameterless
/// constructor in the loaded assemblies, by tool id.
/// </summary>
public class ToolService
{
    private readonly IServiceProvider _services;
    private readonly InferenceService? _inference;
    private readonly ILogger<ToolService> _logger;
    /// <summary>
    /// LoadTools replaces the whole map instead of editing it, so a reader never sees a half-built
    /// set.
    /// </summary>
    private Dictionary<string, IElvitiaTool> _tools = new(StringComparer.OrdinalIgnoreCase);

    public ToolService(IServiceProvider services, ILogger<ToolService> logger, InferenceService? inference = null)
    {
        _services = services;
        _logger = logger;
        _inference = inference;
    }

    public IReadOnlyCollection<IElvitiaTool> Tools => _tools.Values;

    public void LoadTools()
    {
        var found = new Dictionary<string, IElvitiaTool>(StringComparer.OrdinalIgnoreCase);
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t is not null).ToArray()!; }

            foreach (var type in types)
            {
                if (type.IsAbstract || type.IsInterface || !typeof(IElvitiaTool).IsAssignableFrom(type)) continue;
                // Tools that need constructor arguments are skipped, because only a parameterless
                // constructor can be called here.
                if (type.GetConstructor(Type.EmptyTypes) is null) continue;
                var tool = (IElvitiaTool)Activator.CreateInstance(type)!;
                // Ids match case-insensitively; when two classes share an id, the last one found
                // wins.
                found[tool.Id] = tool;
            }
        }
        _tools = found;
        _logger.LogInformation("Loaded {Count} tools.", found.Count);
    }

    /// <summary>Validates the parameters and runs the tool; failures come back in the response.</summary>
    public async Task<ExecuteToolResponse> ExecuteAsync(ExecuteToolRequest request, CancellationToken cancellationToken)
    {
        if (!_tools.TryGetValue(request.ToolId, out var tool))
            return new ExecuteToolResponse { Success = false, ErrorMessage = $"Unknown tool {request.ToolId}." };

        // Each parameter is validated on its own, and the first error stops the request before the
        // tool runs.
        var parameters = request.Parameters.Select(p => new ToolParameterBase { Name = p.Name, Value = p.Value }).ToArray();
        foreach (var parameter in parameters)
        {
            var error = tool.ValidateGeneratedParameterValues(parameter);
            if (!string.IsNullOrEmpty(error))
                return new ExecuteToolResponse { Success = false, ErrorMessage = error };
        }

        try
        {
            var context = tool.GetExecutionContext(new ToolContext(this, request.SessionId), cancellationToken, parameters);
            // A tool with no execution task succeeds with empty output.
            var output = context.ExecutionTask is null ? string.Empty : await context.ExecutionTask;
            return new ExecuteToolResponse { Success = true, Output = output, OutputMessage = context.ExecutionMessage };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Tool {ToolId} failed.", request.ToolId);
            // GetBaseException digs through wrapping exceptions, so the caller sees the innermost
            // message.
            return new ExecuteToolResponse { Success = false, ErrorMessage = ex.GetBaseException().Message };
        }
    }

    private sealed class ToolContext(ToolService owner, string? sessionId) : IToolContext
    {
        public IServiceProvider Services => owner._services;
        public string? SessionId => sessionId;

        /// <summary>One whole reply of an open inference, its chunks joined.</summary>
        public async Task<SendInferenceResponse> InferAsync(SendInferenceRequest request)
        {
            // A host without an InferenceService fails here only when a tool actually asks for
            // inference.
            var inference = owner._inference ?? throw new InvalidOperationException("No inference service on this host.");
            var text = new System.Text.StringBuilder();
            await foreach (var chunk in inference.SendAsync(request))
                text.Append(chunk.Content);
            return new SendInferenceResponse
            {
                SessionId = request.SessionId,
                InferenceId = request.InferenceId,
                Type = InferenceResponseTypes.Text,
                Content = text.ToString(),
            };
        }
    }
}
