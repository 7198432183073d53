namespace AlnoVio.Execution;

/// <summary>
/// A connection's mutable SET-option state. NOCOUNT changes behaviour. The ANSI_,
/// ARITHABORT, XACT_ABORT, PADDING, WARNINGS, CONCAT, QUOTED_IDENTIFIER and ROUNDABORT
/// settings that client libraries send on every connection are accepted as no-ops. This
/// lets common script preambles run unchanged. An unknown SET name throws a
/// NotSupportedException that names the known options.
/// </summary>
public sealed class SessionSettings
{
    /// <summary>
    /// SET NOCOUNT. It is off by default.
    /// </summary>
    public bool NoCount { get; private set; }

    /// <summary>
    /// Applies a statement's SET option. NOCOUNT changes behaviour. The known
    /// ANSI/compatibility options are accepted as no-ops. Any other name throws a
    /// NotSupportedException with a descriptive message.
    /// </summary>
    public void Apply(string name, bool isOn)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Names are matched without regard to case, using invariant rules so the current culture
        // cannot change the match.
        switch (name.ToUpperInvariant())
        {
            case "NOCOUNT":
                NoCount = isOn;
                break;
            // These names are accepted with either value. The flag is ignored and no state
            // changes.
            case "ANSI_NULLS":
            case "ARITHABORT":
            case "XACT_ABORT":
            case "ANSI_PADDING":
            case "ANSI_WARNINGS":
            case "CONCAT_NULL_YIELDS_NULL":
            case "QUOTED_IDENTIFIER":
            case "NUMERIC_ROUNDABORT":
                break;
            default:
                throw new NotSupportedException(
                    $"SET {name} is not implemented: known options are NOCOUNT and the usual ANSI_NULLS / QUOTED_IDENTIFIER script preambles (accepted as no-ops)");
        }
    }
}
