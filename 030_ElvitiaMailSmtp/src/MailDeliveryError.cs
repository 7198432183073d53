namespace Elvitia.Mail.Smtp;

/// <summary>
/// A delivery failure must account for EVERY exception level that propagated, not only the
/// outer type: an outer "Failed to send message." often wraps an inner exception that carries
/// the receiver's actual refusal. This is the shared formatter for such failures.
/// </summary>
public static class MailDeliveryError
{
    /// <summary>
    /// Full chain, outermost first, joined with " | ", each node "TypeName: Message". Missing
    /// messages fall back to the type name so a null Message can hide nothing.
    /// <paramref name="context"/> is the hop ("to=user@mail.example via smtp 203.0.113.10:25").
    /// </summary>
    public static string Format(Exception ex, string context)
    {
        // A null exception throws. A null or blank context is simply omitted.
        ArgumentNullException.ThrowIfNull(ex);
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(context))
            parts.Add(context.Trim());

        // Context "to=a@b via smtp h:25" with Exception("outer") wrapping IOException("") gives
        // "to=a@b via smtp h:25 | Exception: outer | IOException: IOException".
        for (Exception current = ex; current is not null; current = current.InnerException)
        {
            var message = string.IsNullOrWhiteSpace(current.Message)
                ? current.GetType().Name
                : current.Message.Trim();
            parts.Add(current.GetType().Name + ": " + message);
        }

        return string.Join(" | ", parts);
    }

    /// <summary>Cuts a value to at most <paramref name="max"/> characters.</summary>
    public static string Truncate(string value, int max)
    {
        // Null and empty values are returned unchanged. A negative max throws for any non-empty
        // value.
        if (string.IsNullOrEmpty(value) || value.Length <= max)
            return value;
        return value[..max];
    }
}
