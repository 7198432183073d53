namespace Elvitia.Srv.Abstractions.Sites;

/// <summary>
/// Server-side preservation of seeded site-environment values across a carrying round trip
/// (README §Site Environment Read And Seeded Reveal Policy: "absent value preserves, and an
/// explicit empty string is a clear"). The reveal renders a seeded value as an empty string,
/// and the client's carrying <c>PUT</c> re-sends that blank — left to the node agent's
/// whole-replacement write, it would silently clear a value it never displayed. In SSoT mode
/// the controller gates this on metadata it owns and runs it for every caller, so a direct
/// HTTP carrier cannot wipe invisible state; client-side merging of the same function keeps
/// dev mode — where the metadata service is an exchange file, honest about seeding but not
/// enforceable server-side — equally safe for the blanks the client did preserve.
/// </summary>
public static class SiteEnvironmentWrite
{
    /// <summary>
    /// Substitutes each blank <paramref name="incoming"/> environment value for the matching
    /// <paramref name="existing"/> one. A blank value for a key listed in
    /// <paramref name="clearKeys"/> clears deliberately and is left untouched; blanks whose
    /// existing twin is already empty stay blank (nothing seeded to hide). Returns
    /// <paramref name="incoming"/> itself when nothing needed preserving.
    /// </summary>
    public static Site PreserveBlankedValues(
        Site existing, Site incoming, IEnumerable<string>? clearKeys = null)
    {
        ArgumentNullException.ThrowIfNull(existing);
        ArgumentNullException.ThrowIfNull(incoming);
        // A blank can only be restored when both sides are managed apps with a non-empty
        // environment. Any other shape returns incoming untouched, including a change of workload
        // kind.
        if (existing.Workload is not ManagedAppWorkload { Environment.Count: > 0 } existingApp
            || incoming.Workload is not ManagedAppWorkload { Environment.Count: > 0 } incomingApp) return incoming;
        // A null clearKeys means no key is being cleared on purpose. Keys are matched ordinally,
        // so "Key" and "key" are different.
        var clearing = new HashSet<string>(clearKeys ?? [], StringComparer.Ordinal);
        Dictionary<string, string>? merged = null;
        // Example: incoming {A:"", B:"x", C:""}, existing {A:"s", C:""}, clearKeys {} gives
        // {A:"s", B:"x", C:""}. C stays blank because nothing was stored to hide.
        foreach (var (key, value) in incomingApp.Environment)
            if (string.IsNullOrEmpty(value) && !clearing.Contains(key)
                && existingApp.Environment.TryGetValue(key, out var seeded)
                && !string.IsNullOrEmpty(seeded))
            {
                // The copy is made only on the first restored key, so a request with nothing to
                // preserve returns the same incoming reference. Incoming keys are copied into an
                // ordinal-keyed dictionary.
                merged ??= new Dictionary<string, string>(incomingApp.Environment, StringComparer.Ordinal);
                merged[key] = seeded;
            }
        // `with` keeps every other field of incoming, such as bindings, policy and state, exactly
        // as the client sent them.
        return merged is null ? incoming : incoming with { Workload = incomingApp with { Environment = merged } };
    }
}
