/*
 * Holds the live policy document, raises Changed, and offers reload and save operations.
 */
using Zaltaria.Abstractions.Policy;

namespace Zaltaria.Core.Policy;

/// <summary>Live policy document.</summary>
public interface IPolicyStore
{
    PolicyDocument Current { get; }
    event EventHandler? Changed;
    PolicyDocument Reload();
    void Save(PolicyDocument document);
}
