/*
 * Shares capability-gap deltas between instances: Publish sends a list under an instance id, and
 * Pool reads a list back.
 */
using System.Collections.Generic;

namespace Brabevex.Engine.Substrate;

/// <summary>Shares capability-gap deltas between instances.</summary>
public interface ICapabilityGapFederation
{
    void Publish(string instanceId, IReadOnlyList<CapabilityGapDelta> deltas);
    IReadOnlyList<CapabilityGapDelta> Pool();
}
