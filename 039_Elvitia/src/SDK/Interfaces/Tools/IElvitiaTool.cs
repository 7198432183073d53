namespace Elvitia.SDK.Interfaces.Tools;

/// <summary>
/// Describes a elvitia:// tool directive that can be resolved during inference.
/// </summary>
public interface IElvitiaTool
{
    /// <summary>Unique tool identifier (e.g. "get_weather").</summary>
    string Id { get; }
    /// <summary>Display name of the tool.</summary>
    string Name { get; }
    /// <summary>Instructions to describe how to use this tool within the text body of a RAG document.</summary>
    string UseInstructions { get; }

    /// <summary>All the parameters of this tool.</summary>
    Models.Tools.ToolParameter[] Parameters { get; }

    /// <summary>Returns the generation context ready for execution.</summary>
    Models.Tools.ToolExecutionContext GetExecutionContext(IToolContext toolContext, CancellationToken cancellation, params Models.Tools.ToolParameterBase[] parameters);

    /// <summary>Validate a generated parameter value. Return empty string if valid, otherwise an error message.</summary>
    string ValidateGeneratedParameterValues(Models.Tools.ToolParameterBase par);
}
