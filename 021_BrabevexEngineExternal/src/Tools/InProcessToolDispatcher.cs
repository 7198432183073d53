using Brabevex.Engine.Reason.Tools;

namespace Brabevex.Engine.External.Tools;

/// <summary>Handler delegate for an in-process tool.</summary>
internal delegate ToolResult InProcessToolHandler(ToolInvokeContext context);
