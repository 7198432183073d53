using Brabevex.Engine.Reason.Understanding;

namespace Brabevex.Engine.Reason.IntentIr;

#if BRABEVEX_REPEAT_COPY // older IntentIr/TaskIr (SpeechAct, Mood, ModalityOperator, SemanticNeed exist nowhere); the built IntentIr is Reason/IntentIr/IntentIr.cs
/// <summary>
/// Single-producer Layer 0 intent analysis for one user prompt. Speech-act force,
/// mood, and modality are the three independent discourse dimensions; predicate
/// content lives solely in <see cref="Task"/>.
/// </summary>
public sealed record IntentIr(
	string Prompt,
	SpeechAct SpeechAct,
	Mood Mood,
	ModalityOperator Modality,
	TaskIr? Task);

/// <summary>Goal-directed registry task predicate.</summary>
public sealed record TaskIr(
	string? NeedKey,
	IReadOnlyList<IntentNeed>? Needs,
	string? Topic)
{
	/// <summary>Converts the task predicate to semantic needs.</summary>
	public IReadOnlyList<SemanticNeed>? ToSemanticNeeds()
	{
		// An explicit need list wins over NeedKey; an empty list falls through to NeedKey.
		if (Needs is { Count: > 0 })
		{
			return Needs
				.Select(n => new SemanticNeed(n.Key, n.Prose, Topic))
				.ToArray();
		}

		if (!string.IsNullOrEmpty(NeedKey))
		{
			return new[] { new SemanticNeed(NeedKey, null, Topic) };
		}

		// Null when neither needs nor a key exist, which callers read as no query plan.
		return null;
	}

	/// <summary>Converts the task predicate to a query plan.</summary>
	public QueryPlan? ToQueryPlan()
	{
		var needs = ToSemanticNeeds();
		if (needs is null)
		{
			return null;
		}

		// A single need still counts as multi-need when it carries a topic; needs[0] is safe
		// because ToSemanticNeeds never returns an empty list.
		return new QueryPlan { Needs = needs, MultiNeed = needs.Count > 1 || needs[0].Topic is not null };
	}
}
#endif

/// <summary>One registry need inside a conjunction.</summary>
public sealed record IntentNeed(string Key, string? Prose)
{
	/// <summary>Stable narrative encoding for goal ordering.</summary>
	public string Describe()
	{
		if (!string.IsNullOrEmpty(Prose))
		{
			// Example: Key "weather", Prose "tomorrow" gives "weather:tomorrow".
			return Key + ":" + Prose;
		}

		return Key;
	}
}
