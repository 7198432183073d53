/*
 * Resolves textual paths such as $.items[1].name against object and array values, and tests
 * whether one value structurally contains another. Extract first tries the whole path as one
 * interned id, then walks the string segment by segment. Names are resolved through the
 * PathDictionary's id-to-text mapping and indices by position. A missing member, a wrong type, a
 * bad index or a malformed segment yields Undefined rather than an exception. Contains recurses
 * through objects and arrays and falls back to value equality for scalars.
 */
using System.Globalization;
using AlnoVio.Primitives;
using AlnoVio.Values;

namespace AlnoVio.Execution;

/// <summary>Dotted and bracketed JSON path extraction over Elvitia values.</summary>
public static class JsonPath
{
    /// <summary>Extract member or element by path; undefined when absent.</summary>
    public static ElvitiaValue Extract(PathDictionary paths, ElvitiaValue value, string path)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(path);

        // Fast path: when the whole path string has an id, a top-level member carrying that id is
        // returned without parsing. An Undefined result still falls through to the parser, so a
        // nested path is resolved there.
        if (paths.TryGetId(path, out var fastPath))
        {
            var direct = Member(value, fastPath);
            if (!direct.IsUndefined) return direct;
        }

        var current = value;
        var index = 0;
        // A leading $ is optional, so "$.a" and "a" resolve alike.
        if (index < path.Length && path[index] == '$') index++;
        while (index < path.Length)
        {
            // Once a step misses, every later step would miss too, so stop early.
            if (current.IsUndefined) return ElvitiaValue.Undefined;
            if (path[index] == '.')
            {
                index++;
                var start = index;
                while (index < path.Length && path[index] is not '.' and not '[') index++;
                // An empty name, as in "a..b" or a trailing dot, makes the whole path undefined.
                if (index == start) return ElvitiaValue.Undefined;
                current = Member(paths, current, path.AsSpan(start, index - start));
                continue;
            }
            if (path[index] == '[')
            {
                index++;
                if (index >= path.Length) return ElvitiaValue.Undefined;
                // Quoted names may contain dots or brackets: ["a.b"] looks up the single member
                // named a.b. An unterminated quote gives Undefined.
                if (path[index] is '"' or '\'')
                {
                    var quote = path[index++];
                    var start = index;
                    while (index < path.Length && path[index] != quote) index++;
                    if (index >= path.Length) return ElvitiaValue.Undefined;
                    current = Member(paths, current, path.AsSpan(start, index - start));
                    index++;
                }
                else
                {
                    var start = index;
                    while (index < path.Length && path[index] != ']') index++;
                    // NumberStyles.None accepts digits only, so [-1], [ 1] and [] all yield
                    // Undefined. A missing closing bracket makes the index run to the end of the
                    // path.
                    if (!int.TryParse(path.AsSpan(start, index - start), NumberStyles.None, CultureInfo.InvariantCulture, out var element))
                        return ElvitiaValue.Undefined;
                    current = Element(current, element);
                }
                // Steps over the closing bracket when present; any other character is left to be
                // parsed as the next segment.
                if (index < path.Length && path[index] == ']') index++;
                continue;
            }
            // A name with no leading dot, such as the first segment of "a.b", is read up to the
            // next dot or bracket.
            var nameStart = index;
            while (index < path.Length && path[index] is not '.' and not '[') index++;
            current = Member(paths, current, path.AsSpan(nameStart, index - nameStart));
        }
        return current;
    }

    /// <summary>
    /// Linear scan comparing interned key ids; a non-object has no members.
    /// </summary>
    private static ElvitiaValue Member(ElvitiaValue value, PathId id)
    {
        if (value.TypeCode != ElvitiaTypeCode.Object) return ElvitiaValue.Undefined;
        foreach (var field in value.AsObject)
        {
            if (field.Key == id) return field.Value;
        }
        return ElvitiaValue.Undefined;
    }

    private static ElvitiaValue Member(PathDictionary paths, ElvitiaValue value, ReadOnlySpan<char> name)
    {
        if (value.TypeCode != ElvitiaTypeCode.Object) return ElvitiaValue.Undefined;
        var members = value.AsObject;
        // Each field key is turned back into its path text and compared ordinally, so keys the
        // dictionary cannot resolve never match.
        var target = name.ToString();
        foreach (var field in members)
        {
            if (paths.TryGetPath(field.Key, out var path) && string.Equals(path, target, StringComparison.Ordinal))
                return field.Value;
        }
        return ElvitiaValue.Undefined;
    }

    private static ElvitiaValue Element(ElvitiaValue value, int index)
    {
        if (value.TypeCode != ElvitiaTypeCode.Array) return ElvitiaValue.Undefined;
        var items = value.AsArray;
        return index < 0 || index >= items.Count ? ElvitiaValue.Undefined : items[index];
    }

    /// <summary>MongoDB-style subset containment for objects and arrays.</summary>
    public static bool Contains(ElvitiaValue container, ElvitiaValue contained)
    {
        // An undefined pattern is contained in every value.
        if (contained.IsUndefined) return true;
        if (container.TypeCode == ElvitiaTypeCode.Object && contained.TypeCode == ElvitiaTypeCode.Object)
        {
            // Every required member needs a container member with the same key whose value
            // recursively contains it; extra container members are ignored.
            foreach (var required in contained.AsObject)
            {
                var matched = false;
                foreach (var actual in container.AsObject)
                {
                    if (actual.Key == required.Key && Contains(actual.Value, required.Value))
                    {
                        matched = true;
                        break;
                    }
                }
                if (!matched) return false;
            }
            return true;
        }
        if (container.TypeCode == ElvitiaTypeCode.Array && contained.TypeCode == ElvitiaTypeCode.Array)
        {
            // Each required element needs some container element that contains it, ignoring order
            // and count: [1] is in [1,2], and [1,1] is also in [1].
            foreach (var required in contained.AsArray)
            {
                var matched = false;
                foreach (var actual in container.AsArray)
                {
                    if (Contains(actual, required))
                    {
                        matched = true;
                        break;
                    }
                }
                if (!matched) return false;
            }
            return true;
        }
        // A non-array pattern against an array matches if any item contains it. So {"a":[1,2,3]}
        // contains {"a":2}: the object step reaches Contains([1,2,3], 2), which finds 2.
        if (container.TypeCode == ElvitiaTypeCode.Array)
            return container.AsArray.Any(item => Contains(item, contained));
        // Everything else, including an object against an array, falls to value equality.
        return container.Equals(contained);
    }
}
