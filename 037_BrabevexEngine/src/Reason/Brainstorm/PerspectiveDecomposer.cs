using System.Globalization;
using Brabevex.Engine.Language;

namespace Brabevex.Engine.Reason.Brainstorm;

/// <summary>
/// Reshapes the subject into one research question per active
/// <see cref="Lens"/> using the language-provided templates. The output
/// is the seed for the wave-1 ask phase.
/// </summary>
public static class PerspectiveDecomposer
{
    /// <summary>
    /// Rationale is this prefix plus the lens id, so a consumer can recover which lens produced a
    /// question.
    /// </summary>
    public const string RationalePrefix = "lens:";

    public static IReadOnlyList<PerspectiveQuestion> Decompose(
        ILanguage language, string subject, Braintrust braintrust)
    {
        ArgumentNullException.ThrowIfNull(language);
        ArgumentException.ThrowIfNullOrWhiteSpace(subject);
        ArgumentNullException.ThrowIfNull(braintrust);

        // Output order follows the resolved lens order, then each lens's template order; a lens
        // with no templates contributes no questions.
        var lenses = LensLibrary.Resolve(braintrust);
        var output = new List<PerspectiveQuestion>();
        foreach (var lens in lenses)
        {
            var templates = language.LensQueryTemplates(lens.Id);
            foreach (var tpl in templates)
            {
                // The subject fills placeholder {0}; a template with any other index throws
                // FormatException, and invariant culture keeps rendering independent of the host
                // locale.
                var rendered = string.Format(CultureInfo.InvariantCulture, tpl, subject);
                output.Add(new PerspectiveQuestion(
                    LensId: lens.Id,
                    Label: lens.DisplayLabel,
                    Query: rendered,
                    Rationale: RationalePrefix + lens.Id));
            }
        }
        return output;
    }
}

/// <summary>A single, lens-rendered question ready to feed into the ask scheduler.</summary>
public sealed record PerspectiveQuestion(
    string LensId,
    string Label,
    string Query,
    string Rationale);
