using AlnoVio.Sql.Ast;

namespace AlnoVio.Sql.Catalog;

/// <summary>
/// Expands SQL privilege names into the additive <see cref="PrivilegeFlags"/> bit sets the access table
/// stores. <c>Read</c>/<c>Write</c>/<c>Admin</c> live here, and the fine-grained verbs map onto their
/// matching bits.
/// </summary>
public static class PrivilegeMacros
{
    /// <summary>
    /// Expands one privilege the grammar parsed — a fine-grained verb, or a macro. <c>READ</c> is
    /// <see cref="PrivilegeFlags.Select"/> alone, <c>WRITE</c> is <see cref="PrivilegeFlags.Write"/>, <c>ADMIN</c> is
    /// <see cref="PrivilegeFlags.Admin"/>; anything unrecognized is rejected.
    /// </summary>
    /// <param name="privilege">The parsed privilege.</param>
    /// <returns>The flags to record on the access row.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="privilege"/> is not a known privilege.</exception>
    public static PrivilegeFlags Expand(Privilege privilege) => privilege switch
    {
        Privilege.Read => PrivilegeFlags.Select,
        Privilege.Write => PrivilegeFlags.Write,
        Privilege.Admin => PrivilegeFlags.Admin,
        Privilege.Select => PrivilegeFlags.Select,
        Privilege.Insert => PrivilegeFlags.Insert,
        Privilege.Update => PrivilegeFlags.Update,
        Privilege.Delete => PrivilegeFlags.Delete,
        Privilege.Execute => PrivilegeFlags.Execute,
        Privilege.Alter => PrivilegeFlags.Alter,
        _ => throw new ArgumentOutOfRangeException(nameof(privilege), privilege, "Unrecognized privilege."),
    };

    /// <summary>Expands a statement's privilege list, ORing each verb's flags — duplicates collapse.</summary>
    /// <param name="privileges">The parsed privilege list, in source order.</param>
    /// <returns>The combined flags.</returns>
    public static PrivilegeFlags Expand(IEnumerable<Privilege> privileges)
    {
        // A null list throws before any privilege is expanded.
        ArgumentNullException.ThrowIfNull(privileges);
        // An empty list yields None.
        var acc = PrivilegeFlags.None;
        foreach (Privilege privilege in privileges)
        {
            // ORing collapses duplicates and overlapping verbs: [Read, Select, Insert] gives
            // Select|Insert, since READ expands to Select alone. An unrecognized privilege throws
            // here, so no partial set is returned.
            acc |= Expand(privilege);
        }
        return acc;
    }
}
