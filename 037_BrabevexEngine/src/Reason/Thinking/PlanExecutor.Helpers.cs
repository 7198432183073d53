/*
 * Bookkeeping shared by the plan loop. Prompts have scratch references filled in, a kept answer is
 * appended and bound as stepN with a Success observe, and each observe goes to both the plan and
 * the tracer. A bound result is typed as a quantity when it opens with a number and as a fact
 * otherwise, and host builtins are gated to the user audience.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Brabevex.Engine.Reason.WorkingMemory;
using Brabevex.Engine.Tracing;

namespace Brabevex.Engine.Reason.Thinking;

// Record-keeping, slot binding and host-builtin bridge for plan execution.
public static partial class PlanExecutor
{
    /// <summary>
    /// Replaces <c>{slot}</c> and <c>{stepN}</c> references in a sub-question
    /// prompt with the bound working-memory values.
    /// </summary>
    public static string ExpandScratchRefs(
        string prompt,
        WorkingMemoryScratch scratch,
        out bool usedBinding)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(scratch);
        usedBinding = false;
        if (prompt.Length == 0 || scratch.Count == 0)
            return prompt;

        var result = prompt;
        // Each binding matches "{slot}" case-insensitively, with or without spaces inside the
        // braces. Step slots also accept a space before the number, so slot step2 matches
        // "{step2}", "{ step2 }" and "{Step 2}".
        foreach (var binding in scratch.Bindings.OrderByDescending(b => b.Slot.Length))
        {
            var slot = binding.Slot;
            var alternates = "\\{" + Regex.Escape(slot) + "\\}|\\{\\s*" +
                Regex.Escape(slot) + "\\s*\\}";
            if (slot.StartsWith("step", StringComparison.OrdinalIgnoreCase) &&
                slot.Length > 4 && char.IsAsciiDigit(slot[4]))
            {
                var num = slot[4..];
                alternates += "|\\{\\s*step\\s*" + Regex.Escape(num) + "\\s*\\}";
            }
            var next = Regex.Replace(result, alternates, _ => binding.Value,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // usedBinding is set only when a replacement actually changed the text. A binding
            // whose slot does not occur in the prompt leaves it false.
            if (!ReferenceEquals(next, result) &&
                !string.Equals(next, result, StringComparison.Ordinal))
            {
                usedBinding = true;
                result = next;
            }
        }
        return result;
    }

    private static void KeepStepAnswer(
        List<string> answers,
        WorkingMemoryScratch scratch,
        ThinkingPlan plan,
        int stepNumber,
        string snippet,
        string response,
        Tracer tracer,
        string? detail = null)
    {
        answers.Add(response);
        BindStepResult(scratch, stepNumber, response, tracer);
        RecordObserve(plan, stepNumber, snippet, StepOutcomeKind.Success, detail, tracer);
    }

    private static void RecordObserve(
        ThinkingPlan plan,
        int stepNumber,
        string snippet,
        StepOutcomeKind outcome,
        string? detail,
        Tracer tracer)
    {
        plan.Observes.Add(new StepObserve(stepNumber, snippet, outcome, detail));
        tracer.Record(TraceKind.EvalPartition,
            string.IsNullOrEmpty(detail)
                ? $"observe: step={stepNumber} outcome={outcome}"
                : $"observe: step={stepNumber} outcome={outcome} ({detail})");
    }

    private static bool PromptHasUnboundStepRef(string prompt) =>
        prompt.Contains("{step", StringComparison.OrdinalIgnoreCase);

    private static void BindStepResult(
        WorkingMemoryScratch scratch,
        int stepNumber,
        string response,
        Tracer tracer)
    {
        // A step number below 1 or a blank response binds nothing, so the slot stays unbound and a
        // later "{stepN}" is caught as an unbound reference.
        if (stepNumber < 1 || string.IsNullOrWhiteSpace(response))
            return;
        var slot = StepSlotName(stepNumber);
        // A response that opens with a number binds just that number as a Quantity: "1,200 km."
        // binds "1200". Any other response binds its trimmed text as a Fact. stepNumber - 1 is
        // passed as the zero-based index.
        var valueText = TryLeadingNumberToken(response, out var num)
            ? num
            : response.Trim();
        var kind = TryLeadingNumberToken(response, out _)
            ? ScratchBindingKind.Quantity
            : ScratchBindingKind.Fact;
        scratch.Bind(slot, valueText, kind, stepNumber - 1, "plan-executor");
        tracer.Record(TraceKind.EvalPartition,
            $"scratch bind {slot}=\"{ShortPromptSnippet(valueText)}\"");
    }

    private static string? TryHostBuiltinLeaf(string prompt, Tracer tracer)
    {
        var value = Builtins.HostBuiltinCatalog.Default.TryInvoke(prompt);
        if (value is null) return null;
        tracer.Record(TraceKind.PlanStep,
            "act: host-builtin leaf \"" + ShortPromptSnippet(prompt) + "\"");
        return value;
    }

    /// <summary>
    /// Host builtins are offered only when answering the user, never for other audiences.
    /// </summary>
    private static bool AllowsHostBuiltinAct(Context ctx) =>
        ctx.Audience == ReasonAudience.User;

    private static bool TryLeadingNumberToken(
        string text,
        out string number)
    {
        number = "";
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Trailing periods are trimmed first, so "42." yields "42". An optional sign is kept
        // because start stays 0. The scan takes digits, commas and dots, and then removes the
        // commas. "-3.5 m" gives "-3.5", while "1.2.3" is scanned but fails the parse, so the
        // result is false.
        var trimmed = text.Trim().TrimEnd('.');
        if (trimmed.Length == 0) return false;
        var index = 0;
        if (trimmed[0] is '+' or '-') index++;
        if (index >= trimmed.Length || !char.IsAsciiDigit(trimmed[index]))
            return false;
        var start = 0;
        while (index < trimmed.Length &&
            (char.IsAsciiDigit(trimmed[index]) || trimmed[index] is ',' or '.'))
            index++;
        number = trimmed[start..index].Replace(",", "", StringComparison.Ordinal);
        return double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
    }
}
