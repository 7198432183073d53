/*
 * Answers two geometry questions: how many sides a named shape has, and the sum of a triangle's
 * interior angles. TryMatch tokenizes the prompt and tries two phrasings of the side question
 * before the angle-sum check. A hit stores "op" and, for sides, the shape name and count as slots.
 * Invoke reads those slots back and builds a sentence with the correct article.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Brabevex.Engine.Reason.Builtins;

/// <summary>
/// Geometry facts without interpretation: how many sides a named shape has
/// (<see cref="SidesByShape"/>), and the interior angle sum of a triangle
/// (always 180 degrees).
/// </summary>
public sealed class GeometryBuiltin : IHostBuiltinTool
{
    /// <summary>
    /// Keys are matched ordinally against joined tokens of up to three words. Circle's 0 is never
    /// printed because FormatSides special-cases it.
    /// </summary>
    private static readonly Dictionary<string, int> SidesByShape = new(StringComparer.Ordinal)
    {
        // Triangles.
        ["triangle"] = 3,
        ["equilateral triangle"] = 3,
        ["isosceles triangle"] = 3,
        ["right triangle"] = 3,
        ["right-angled triangle"] = 3,

        // Quadrilaterals.
        ["quadrilateral"] = 4,
        ["square"] = 4,
        ["rectangle"] = 4,
        ["rhombus"] = 4,
        ["parallelogram"] = 4,
        ["trapezoid"] = 4,
        ["trapezium"] = 4,
        ["kite"] = 4,

        // Five and up.
        ["pentagon"] = 5,
        ["hexagon"] = 6,
        ["heptagon"] = 7,
        ["septagon"] = 7,
        ["octagon"] = 8,
        ["nonagon"] = 9,
        ["enneagon"] = 9,
        ["decagon"] = 10,
        ["dodecagon"] = 12,

        // Curved, no polygon.
        ["circle"] = 0,
    };

    public string Name => "geometry";

    public bool TryMatch(string prompt, out BuiltinMatch match)
    {
        match = new BuiltinMatch();
        var cleaned = BuiltinPromptNormalize.Tokenize(prompt);
        if (cleaned.Count < 3)
            return false;

        // The "how many sides" form is tried first, so a prompt fitting both phrasings takes its
        // shape from TryMatchSideCount.
        if (TryMatchSideCount(cleaned, out var shape, out var sides)
            || TryMatchWhatDoesHave(cleaned, out shape, out sides))
        {
            match.Set("op", "sides");
            match.Set("shape", shape);
            match.Set("sides", sides.ToString(CultureInfo.InvariantCulture));
            return true;
        }

        if (TryMatchTriangleAngleSum(cleaned))
        {
            match.Set("op", "triangle_angle_sum");
            return true;
        }

        return false;
    }

    public string Invoke(BuiltinMatch match)
    {
        ArgumentNullException.ThrowIfNull(match);

        return match.Get("op", "") switch
        {
            "sides" => FormatSides(match),
            "triangle_angle_sum" => "The sum of the interior angles of a triangle is 180 degrees.",
            _ => "I don't know that geometry fact.",
        };
    }

    /// <summary>
    /// Builds a sentence such as "A square has 4 sides." or "An octagon has 8 sides." The article
    /// is chosen from the first letter of the shape name.
    /// </summary>
    private static string FormatSides(BuiltinMatch match)
    {
        string shape = match.Get("shape", "");
        int sides = int.Parse(
            match.Get("sides", ""),
            CultureInfo.InvariantCulture);

        if (string.Equals(shape, "circle", StringComparison.Ordinal))
            return "A circle has no sides.";

        string article = StartsWithVowelSound(shape) ? "An" : "A";
        return string.Format(
            CultureInfo.InvariantCulture,
            "{0} {1} has {2} sides.",
            article, shape, sides);
    }

    /// <summary>
    /// Read the shape out of forms such as
    /// "how many sides does a hexagon have", "how many side does a decagon have",
    /// "how many sides of decagon", "how many sides for kite".
    /// </summary>
    private static bool TryMatchSideCount(List<string> cleaned, out string shape, out int sides)
    {
        shape = "";
        sides = 0;

        // Only the first "side"/"sides" token is used.
        int sidePos = cleaned.FindIndex(t => t == "sides" || t == "side");
        if (sidePos < 0)
            return false;

        bool precededByHowMany = sidePos >= 2
            && cleaned[sidePos - 2] == "how" && cleaned[sidePos - 1] == "many";
        bool precededByOfOrFor = sidePos > 0
            && (cleaned[sidePos - 1] is "of" or "for");
        // The question is accepted if "sides" follows "how many" or "of"/"for", opens the prompt,
        // or the prompt contains "how" anywhere.
        if (!precededByHowMany && !precededByOfOrFor && sidePos != 0 && !cleaned.Contains("how"))
        {
            return false;
        }

        int nameStart = sidePos + 1;
        // Skips filler words after "sides" and stops just past the first article, so the next
        // token begins the shape name.
        while (nameStart < cleaned.Count && cleaned[nameStart] is
            "does" or "have" or "do" or "of" or "on" or "in" or "an" or
            "is" or "for" or "are" or "the" or "has" or "a")
        {
            if (cleaned[nameStart] is "a" or "an" or "the")
            {
                nameStart++;
                break;
            }
            nameStart++;
        }
        // When the shape came before "sides", the scan runs off the end and the name restarts
        // after the last article. In "for a hexagon how many sides", it restarts at "hexagon". The
        // tokens "hexagon how many sides" are then tried as prefixes of length 3, 2 and 1 until
        // "hexagon" matches.
        if (nameStart >= cleaned.Count)
        {
            int lastNameStart = cleaned.FindLastIndex(t => t is "a" or "an" or "the");
            if (lastNameStart < 0 || lastNameStart + 1 >= cleaned.Count)
                return false;
            nameStart = lastNameStart + 1;
        }

        var nameTokens = new List<string>();
        for (int i = nameStart; i < cleaned.Count; i++)
        {
            string t = cleaned[i];
            if (t is "have" or "has" or "got" or "with")
                break;
            nameTokens.Add(cleaned[i]);
        }

        if (nameTokens.Count == 0)
            return false;

        // Longest prefix first, so "right triangle" beats a shorter key. Words after the shape,
        // such as in "hexagon shape", are ignored.
        for (int len = Math.Min(nameTokens.Count, 3); len >= 1; len--)
        {
            string candidate = string.Join(' ', nameTokens.Take(len));
            if (SidesByShape.TryGetValue(candidate, out int value))
            {
                shape = candidate;
                sides = value;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Matches "what does [a/an/the] SHAPE have/has/got". It needs at least four tokens and a
    /// closing have/has/got after the name. Only one article directly after "does" is skipped.
    /// </summary>
    private static bool TryMatchWhatDoesHave(List<string> cleaned, out string shape, out int sides)
    {
        shape = "";
        sides = 0;
        if (cleaned.Count < 4)
            return false;
        if (cleaned[0] != "what" && cleaned[0] != "whats")
            return false;

        int i = cleaned[0] == "whats" ? 1 : 1;
        if (i >= cleaned.Count || cleaned[i] != "does")
            return false;
        i++;
        if (i < cleaned.Count && cleaned[i] is "a" or "an" or "the")
            i++;

        if (i >= cleaned.Count)
            return false;

        var nameTokens = new List<string>();
        for (; i < cleaned.Count; i++)
        {
            string t = cleaned[i];
            if (t is "have" or "has" or "got")
                break;
            nameTokens.Add(cleaned[i]);
        }

        if (i >= cleaned.Count || cleaned[i] is not ("have" or "has" or "got"))
            return false;

        if (nameTokens.Count == 0)
            return false;

        for (int len = Math.Min(nameTokens.Count, 3); len >= 1; len--)
        {
            string candidate = string.Join(' ', nameTokens.Take(len));
            if (SidesByShape.TryGetValue(candidate, out int value))
            {
                shape = candidate;
                sides = value;
                return true;
            }
        }

        return false;
    }

    private static bool TryMatchTriangleAngleSum(List<string> cleaned)
    {
        bool hasTriangle = cleaned.Contains("triangle");
        bool hasAngle = cleaned.Contains("angle") || cleaned.Contains("angles");
        if (!hasTriangle || !hasAngle)
            return false;

        // A sum cue is required. A prompt starting "how many" whose only cue is "add" is rejected
        // below, so "how many angles ... add" is not read as the angle sum.
        if (cleaned.Contains("sum") || cleaned.Contains("total")
            || cleaned.Contains("add") || cleaned.Contains("180")
            || cleaned.Contains("degrees"))
        {
            if (cleaned.Count >= 2 && cleaned[0] == "how" && cleaned[1] == "many"
                && (cleaned.Contains("angles") || cleaned.Contains("angle"))
                && !(cleaned.Contains("sum") || cleaned.Contains("total")
                    || cleaned.Contains("degrees") || cleaned.Contains("180")))
            {
                return false;
            }
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks only the first letter, so the article follows spelling, as in "An equilateral
    /// triangle" and "A hexagon".
    /// </summary>
    private static bool StartsWithVowelSound(string shape) =>
        shape.Length > 0 && shape[0] is 'a' or 'e' or 'i' or 'o' or 'u';
}
