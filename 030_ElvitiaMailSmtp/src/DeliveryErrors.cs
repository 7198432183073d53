using System.IO;
using System.Text;

namespace Elvitia.Mail.Smtp;

/// <summary>
/// A remote server's verdict on a message. The class of it is the decision:
/// a <see cref="SmtpPermanentFailureException"/> is an answer (5xx) and must never be retried here,
/// because asking again cannot change it. Everything else is transient and retried.
/// </summary>
public sealed class SmtpPermanentFailureException : Exception
{
    /// <param name="senderReason">A clean clause for the SENDER, as <c>SenderReason.Remote</c> builds.</param>
    public SmtpPermanentFailureException(int statusCode, string message, string senderReason = null) : base(message)
    {
        StatusCode = statusCode;
        // A null, empty or whitespace reason falls back to a fixed clause, so a permanent failure
        // never carries a blank SenderReason.
        SenderReason = string.IsNullOrWhiteSpace(senderReason) ? "delivery was refused" : senderReason.Trim();
    }

    public int StatusCode { get; }
    public string SenderReason { get; }
}

/// <summary>
/// Delivery failed for a reason that may not be true tomorrow. Distinct from a permanent
/// answer so a 4xx is retried instead of dying.
/// </summary>
public sealed class SmtpTransientFailureException : IOException
{
    /// <param name="senderReason">SENDER wording; callers must keep it clean.</param>
    public SmtpTransientFailureException(string message, string senderReason) : base(message) =>
        SenderReason = senderReason;

    /// <summary>
    /// Kept exactly as passed, with no fallback or trimming, unlike the permanent failure.
    /// </summary>
    public string SenderReason { get; }
}

/// <summary>
/// The account holder gets an answer, not a debugging session. <see cref="SenderReason.Remote"/> words
/// the other mail system's wire reply as a plain clause; the exception-derived reasons stay the
/// fallback, so raw exception trees never reach the sender.
/// </summary>
public static class SenderReason
{
    /// <summary>The remote end could not be reached at all (timeout / refused).</summary>
    public const string Unreachable = "the recipient's mail server could not be reached (connection timed out or was refused)";
    /// <summary>Plumbing that bit before any answer came.</summary>
    public const string ConnectionFailed = "the connection to the recipient's mail server failed before the message was accepted";
    /// <summary>Our own indexing/store plumbing, not the network.</summary>
    public const string LocalProblem = "a temporary problem on our side prevented delivery";
    /// <summary>No cleaner words are available; still a sentence, never an <c>Exception:</c> tree.</summary>
    public const string Generic = "the recipient's mail server did not accept the message in time";

    /// <summary>Upper bound on the remote reply text kept in one line.</summary>
    public const int MaxRemoteText = 300;

    /// <summary>
    /// Account-safe cause for an exception: a typed failure carries its own sender wording,
    /// anything unrecognised is generic. Raw exception text NEVER reaches this shape.
    /// </summary>
    public static string Of(Exception ex) => ex switch
    {
        SmtpPermanentFailureException permanent => permanent.SenderReason,
        SmtpTransientFailureException transient => transient.SenderReason,
        _ => Generic,
    };

    /// <summary>
    /// Words the remote server's SMTP reply for the sender, on one line and bounded. The original
    /// three-digit code is kept. Control characters are flattened to spaces and runs of spaces collapsed,
    /// because the text is injected into plain-text notices. Empty text is still an answer.
    /// </summary>
    public static string Remote(int code, string text)
    {
        // Each control character becomes a space, and a space is appended only after a non-space.
        // Runs collapse and leading spaces vanish: code 550 with "  No\r\nsuch  user" gives "the
        // recipient's mail server replied: 550 No such user".
        var sb = new StringBuilder();
        foreach (var c in text ?? "")
        {
            var ch = char.IsControl(c) ? ' ' : c;
            if (ch != ' ' || (sb.Length > 0 && sb[^1] != ' '))
                sb.Append(ch);
        }
        // Trim drops the single trailing space the collapse can leave.
        var words = sb.ToString().Trim();
        // The cut applies to the cleaned text. TrimEnd may remove a space the cut exposed, so the
        // result can be shorter than 300 characters.
        if (words.Length > MaxRemoteText)
            words = words[..MaxRemoteText].TrimEnd();
        // Null, empty or all-control text still yields a sentence with the bare code, e.g. "the
        // recipient's mail server replied 421".
        return words.Length > 0
            ? $"the recipient's mail server replied: {code} {words}"
            : $"the recipient's mail server replied {code}";
    }
}
