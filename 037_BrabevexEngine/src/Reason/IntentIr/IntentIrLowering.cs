using Brabevex.Engine.Reason.Understanding;

namespace Brabevex.Engine.Reason.IntentIr;

/// <summary>
/// Single Layer 2 consumer for <see cref="IntentIr"/>.
/// </summary>
public static class IntentIrLowering
{
	/// <summary>
	/// Returns the query plan derived from the Intent-IR task projection.
	/// </summary>
	public static QueryPlan? ToQueryPlan(IntentIr ir)
	{
		ArgumentNullException.ThrowIfNull(ir);
		// A prompt without a task projection yields no plan rather than an empty one.
		return ir.Task?.ToQueryPlan();
	}
}
