using Brabevex.Engine.Lexicon;
using Brabevex.Engine.Vocab;

namespace Brabevex.Engine.Reason.Thinking;

public sealed record SituationEntity(string Name, string? Role = null,
    LexFeature Features = LexFeature.None, string? KindBucket = null)
{
    // The agent bit is the entity's lexicon kind (a human is bound as an agent at the door,
    // never promoted here by role-title words) or — OCP extension point — an explicit
    // "agent" <see cref="Role"/>. An agent-bound noun can hold
    // stock ("5 hours of ballet") but is never a countable stock that wages split among.
    public bool IsAgent => (Features & (LexFeature.KindPerson | LexFeature.AgentRole)) != 0 ||
                           KindBucket == "person" ||
                           string.Equals(Role, "agent", StringComparison.OrdinalIgnoreCase);

    // STORY #7801 — a countable thing, so a standalone named unit, or a bare value bound to one
    // ("2 apples"), counts toward a missing aggregate. Derived from the SAME vocabulary and
    // entity bindings the confidence gate uses — no second noun classifier.
    public bool IsStock => (Features & LexFeature.KindThing) != 0 ||
                           KindBucket == "thing" ||
                           string.Equals(Role, "quantity-of", StringComparison.OrdinalIgnoreCase);
}
