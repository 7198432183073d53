using Brabevex.Engine.Substrate.Tools;

namespace Brabevex.Engine.Reason.Tools;

/// <summary>Runs one admitted tool for a <see cref="Brabevex.Engine.Reason.Plans.PlanRunner"/> call.</summary>
public interface IToolRunner
{
    /// <summary>
    /// The context travels with every call, so one runner can serve many plans.
    /// </summary>
    ToolResult Invoke(ToolEntry entry, ToolInvokeContext context);
}
