using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Brabevex.Engine.Reason.QaFrames;

/// <summary>In-memory store of <see cref="QaPairSpecimen"/> specimens.</summary>
public sealed class QaSpecimenStore
{
    private readonly Dictionary<string, QaPairSpecimen> _byId = new(StringComparer.Ordinal);
    private readonly List<QaPairSpecimen> _items = new();

    /// <summary>Number of specimens in the store.</summary>
    public int Count => _items.Count;

    /// <summary>Insertion-ordered view of all specimens.</summary>
    public IReadOnlyList<QaPairSpecimen> All => _items;

    /// <summary>
    /// Adds when <see cref="QaPairSpecimen.AnswerText"/> is non-empty and id is new; returns false otherwise.
    /// </summary>
    public bool TryAdd(QaPairSpecimen specimen)
    {
        ArgumentNullException.ThrowIfNull(specimen);
        // Whitespace-only answers are refused here even though the record itself accepts any
        // non-null answer.
        if (string.IsNullOrWhiteSpace(specimen.AnswerText))
            return false;
        // Ids compare ordinally, so ids differing only in case are both accepted.
        if (_byId.ContainsKey(specimen.Id))
            return false;

        // Both collections are updated together only after every check passes, keeping Count, All
        // and TryGet consistent.
        _byId.Add(specimen.Id, specimen);
        _items.Add(specimen);
        return true;
    }

    /// <summary>Adds a specimen or throws on duplicate id / empty answer.</summary>
    public void Add(QaPairSpecimen specimen)
    {
        ArgumentNullException.ThrowIfNull(specimen);
        if (TryAdd(specimen))
            return;

        // TryAdd has already returned false, so the answer check is repeated to pick which
        // exception to throw; any other failure is a duplicate id.
        if (string.IsNullOrWhiteSpace(specimen.AnswerText))
            throw new ArgumentException("AnswerText must be non-empty to store a specimen.", nameof(specimen));

        throw new InvalidOperationException($"Specimen id '{specimen.Id}' already exists.");
    }

    /// <summary>Tries to resolve a specimen by id.</summary>
    public bool TryGet(string id, [NotNullWhen(true)] out QaPairSpecimen? specimen)
    {
        ArgumentNullException.ThrowIfNull(id);
        return _byId.TryGetValue(id, out specimen);
    }

    /// <summary>All specimens of the given source class, insertion order preserved.</summary>
    public IReadOnlyList<QaPairSpecimen> BySourceClass(QaSpecimenSourceClass sourceClass)
    {
        if (_items.Count == 0)
            return Array.Empty<QaPairSpecimen>();

        // The list is allocated only on the first match, so a class with no members returns the
        // shared empty array.
        List<QaPairSpecimen>? matches = null;
        foreach (var specimen in _items)
        {
            if (specimen.SourceClass != sourceClass)
                continue;
            matches ??= new List<QaPairSpecimen>();
            matches.Add(specimen);
        }

        return matches ?? (IReadOnlyList<QaPairSpecimen>)Array.Empty<QaPairSpecimen>();
    }

    /// <summary>Clears the store (bench reset).</summary>
    public void Clear()
    {
        _items.Clear();
        _byId.Clear();
    }
}
