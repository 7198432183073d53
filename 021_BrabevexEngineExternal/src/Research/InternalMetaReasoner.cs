/*
 * Runs introspection prompts through the same `ReasonPipeline.ReasonAbout` call used for
 * reasoning, but only on a context whose audience is `Internal`, using the meta session's inner
 * session. It also derives up to three probe prompts, in a fixed order, from pending tool-spec
 * proposals and recorded capability gaps.
 */
using System.Linq;
using Brabevex.Engine.Reason.Pipeline;

namespace Brabevex.Engine.External.Research;

/// <summary>
/// AUTHORITY 1366: introspection uses the SAME reason pipeline as chat,
/// restricted to an Internal-audience context.
/// </summary>
public static class InternalMetaReasoner
{
    public static string Reason(
        ReasonPipeline.Context internalCtx,
        Brabevex.Engine.Reason.InternalMetaSession meta,
        string prompt,
        Brabevex.Engine.Decode.ComposerKnobs knobs,
        Brabevex.Engine.Tracing.Tracer tracer)
    {
        System.ArgumentNullException.ThrowIfNull(internalCtx);
        System.ArgumentNullException.ThrowIfNull(meta);
        System.ArgumentException.ThrowIfNullOrEmpty(prompt);
        System.ArgumentNullException.ThrowIfNull(knobs);
        System.ArgumentNullException.ThrowIfNull(tracer);

        // A User-audience context is rejected with an exception instead of silently answering
        // introspection through it.
        if (internalCtx.Audience != Brabevex.Engine.Reason.ReasonAudience.Internal)
            throw new System.ArgumentException(
                "Internal meta requires ReasonAudience.Internal context.",
                nameof(internalCtx));

        return ReasonPipeline.ReasonAbout(internalCtx, meta.Session, prompt, knobs, tracer);
    }

    /// <summary>
    /// Introspection probes derived from the pending tool-spec proposals and
    /// recorded capability gaps.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> ProbesFor(
        Brabevex.Engine.Substrate.CapabilityGapStore? gaps,
        Brabevex.Engine.Substrate.Tools.ToolSpecStore? specs)
    {
        var probes = new System.Collections.Generic.List<string>();
        if (specs is not null && !specs.IsEmpty) probes.Add("run tools proposals");
        if (gaps is not null && gaps.Count > 0) probes.Add("run gaps export");
        var proposal = specs?.Proposals().FirstOrDefault(
            s => Brabevex.Engine.Substrate.CapabilityGapKinds.IsToolSpecKind(s.GapKind));
        if (proposal is not null && !string.IsNullOrWhiteSpace(proposal.DesiredEffect))
        {
            var subj = proposal.DesiredEffect.Trim().TrimEnd('.');
            probes.Add($"how do I {subj}");
        }

        return probes;
    }
}
