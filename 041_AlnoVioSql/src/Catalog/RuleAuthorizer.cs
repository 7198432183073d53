using AlnoVio.Sql.Syntax;

namespace AlnoVio.Sql.Catalog;

/// <summary>
/// A rule-backed <see cref="IAuthorizer"/>: the <see cref="AccessRule"/>s added to it, checked with
/// deny-wins and schema-to-object inheritance. Rules are read once and then evaluated as they stand.
/// <para>
/// <c>Object</c>-scope rules match the object's full qualified name, ASCII-case-insensitively;
/// <c>Schema</c>-scope rules match its schema. Access is the union of the applying rules minus the union
/// of the denies. Freshness against the current access-table version is the builder's business, not this
/// type's: <see cref="Check"/> evaluates the rules this instance was built from.
/// </para>
/// </summary>
public sealed class RuleAuthorizer : IAuthorizer
{
    private readonly List<AccessRule> _rules = new();

    /// <summary>Creates an authorizer stamped at the access-table version its rule set was read at.</summary>
    /// <param name="permissionsVersion">
    /// The access table's version this authorizer represents. Zero for an empty, version-zero access table.
    /// </param>
    public RuleAuthorizer(long permissionsVersion = 0)
    {
        PermissionsVersion = permissionsVersion;
    }

    /// <inheritdoc />
    public long PermissionsVersion { get; }

    /// <summary>The rules this authorizer evaluates.</summary>
    public IReadOnlyList<AccessRule> Rules => _rules;

    /// <summary>Adds a rule — the snapshot builder's entry point while reading the access table.</summary>
    /// <param name="rule">The rule to evaluate.</param>
    /// <returns>This authorizer, for chaining.</returns>
    public RuleAuthorizer Add(AccessRule rule)
    {
        _rules.Add(rule);
        return this;
    }

    /// <summary>
    /// Adds an <see cref="SecurityScope.Object"/>-scope allow — a convenience for the common "grant on this
    /// table" case, and for tests that construct authorizers directly.
    /// </summary>
    /// <param name="principal">The grantee name, matched ASCII-case-insensitively.</param>
    /// <param name="target">The table's qualified name, matched ASCII-case-insensitively.</param>
    /// <param name="privileges">Fine-grained bits to grant.</param>
    /// <returns>This authorizer, for chaining.</returns>
    public RuleAuthorizer Grant(string principal, string target, PrivilegeFlags privileges)
        => Add(new AccessRule(principal, SecurityScope.Object, target, privileges, IsDeny: false));

    /// <summary>Adds a <see cref="SecurityScope.Schema"/>-scope allow, inherited by every object in the schema.</summary>
    /// <param name="principal">The grantee name, matched ASCII-case-insensitively.</param>
    /// <param name="schema">The schema name, matched ASCII-case-insensitively.</param>
    /// <param name="privileges">Fine-grained bits to grant.</param>
    /// <returns>This authorizer, for chaining.</returns>
    public RuleAuthorizer GrantSchema(string principal, string schema, PrivilegeFlags privileges)
        => Add(new AccessRule(principal, SecurityScope.Schema, schema, privileges, IsDeny: false));

    /// <summary>Adds an <see cref="SecurityScope.Object"/>-scope deny, which wins over any allow that reaches the object.</summary>
    /// <param name="principal">The grantee name, matched ASCII-case-insensitively.</param>
    /// <param name="target">The table's qualified name, matched ASCII-case-insensitively.</param>
    /// <param name="privileges">Fine-grained bits to deny.</param>
    /// <returns>This authorizer, for chaining.</returns>
    public RuleAuthorizer Deny(string principal, string target, PrivilegeFlags privileges)
        => Add(new AccessRule(principal, SecurityScope.Object, target, privileges, IsDeny: true));

    /// <inheritdoc />
    public IReadOnlyList<AccessDenial> Check(string principal, IReadOnlyList<RequiredPrivilege> required)
    {
        ArgumentNullException.ThrowIfNull(principal);
        ArgumentNullException.ThrowIfNull(required);

        var denials = new List<AccessDenial>();
        foreach (RequiredPrivilege need in required)
        {
            // Both sets start empty for each requirement, so rules that reached one object never
            // carry over to the next.
            var allowed = PrivilegeFlags.None;
            var denied = PrivilegeFlags.None;
            // Allows and denies are ORed across all matching rules, so neither rule order nor
            // duplicate rules change the result.
            foreach (AccessRule rule in _rules)
            {
                // Rules for other principals are skipped, including Database- and Public-scope
                // ones. Applies only looks at the target, so the principal name must still match
                // here.
                if (!SqlKeywords.AsciiIgnoreCaseComparer.Instance.Equals(rule.Principal, principal) || !Applies(rule, need.Object))
                {
                    continue;
                }
                if (rule.IsDeny)
                {
                    denied |= rule.Privileges;
                }
                else
                {
                    allowed |= rule.Privileges;
                }
            }

            // Deny wins whatever the rule order. If Select|Insert is allowed and Insert is denied,
            // effective is Select, so a required Insert is reported missing.
            PrivilegeFlags effective = allowed & ~denied;
            // A direct check reports every required bit outside the effective set, including bits
            // that no rule mentions at all.
            PrivilegeFlags missing = need.ThroughView
                // Through a view, only a deny that reaches the object fails the check;
                // the allow is the view owner's business.
                ? need.Privileges & denied
                : need.Privileges & ~effective;
            // A fully satisfied requirement adds nothing, and an empty required list returns an
            // empty list.
            if (missing != PrivilegeFlags.None)
            {
                denials.Add(new AccessDenial(need.Object, missing, need.Span));
            }
        }

        return denials;
    }

    private static bool Applies(AccessRule rule, CatalogObject obj)
    {
        // Database and Public scope reach every object whatever their target. Any scope other than
        // those and Schema is matched like an Object rule, against the full qualified name.
        return rule.Scope switch
        {
            SecurityScope.Database or SecurityScope.Public => true,
            SecurityScope.Schema => Matches(rule.Target, obj.Schema),
            _ => Matches(rule.Target, obj.QualifiedName),
        };
    }

    private static bool Matches(string target, string name)
    {
        // A null target never matches, so a Schema- or Object-scope rule without one reaches no
        // object.
        return target is not null && SqlKeywords.AsciiIgnoreCaseComparer.Instance.Equals(target, name);
    }
}
