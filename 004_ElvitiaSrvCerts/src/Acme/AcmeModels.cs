using System.Text.Json.Serialization;

namespace Elvitia.Srv.Certs.Acme;

/// <summary>
/// RFC 9457 problem document, as returned by the ACME server's
/// directory, account, order, authorization, and challenge endpoints
/// when an error occurs. Carries <c>subproblems</c> when the server
/// wraps multiple failures.
/// </summary>
public sealed record AcmeProblem
{
    /// <summary>URI identifying the problem type (e.g. "urn:ietf:params:acme:error:rateLimited").</summary>
    [JsonPropertyName("type")]
    public string? Type { get; init; }

    /// <summary>Human-readable explanation of this specific occurrence.</summary>
    [JsonPropertyName("detail")]
    public string? Detail { get; init; }

    /// <summary>HTTP status code echoed by the server, when applicable.</summary>
    [JsonPropertyName("status")]
    public int? Status { get; init; }

    /// <summary>
    /// Sub-problems when one request consumes multiple identifiers and one
    /// or more of them fail.
    /// </summary>
    [JsonPropertyName("subproblems")]
    public IReadOnlyList<AcmeProblem>? Subproblems { get; init; }

    /// <summary>
    /// One-line summary suitable for log messages: prefers detail, falls
    /// back to type, and folds in subproblem details so operators see
    /// every reason in one line.
    /// </summary>
    public string Describe()
    {
        // Fallback checks only for null: Detail wins whenever it is non-null, then Type, then
        // fixed text, so the result is never null.
        var head = Detail ?? Type ?? "unspecified ACME error";
        // A missing or empty subproblem list returns just the head, with no parentheses.
        if (Subproblems is null || Subproblems.Count == 0)
        {
            return head;
        }
        var subs = new List<string>(Subproblems.Count);
        foreach (var s in Subproblems)
        {
            // Null entries in the list are tolerated rather than throwing, and an entry with
            // neither detail nor type still adds "unspecified", so every reason keeps its place in
            // the list.
            subs.Add(s?.Detail ?? s?.Type ?? "unspecified");
        }
        // Example: detail "Error creating new order" with subproblem details "a" and "b" gives
        // "Error creating new order (a; b)".
        return head + " (" + string.Join("; ", subs) + ")";
    }
}

/// <summary>
/// Body for <c>POST /acme/new-account</c>. Per RFC 8555 §7.3, when an
/// account already exists for this JWK thumbprint, the server returns
/// 200 with the existing account URI rather than 201 creating a new one.
/// </summary>
public sealed record AcmeAccountRequest
{
    /// <summary>
    /// Defaults to <c>true</c>: by submitting this request, we agree to the
    /// CA's current Terms of Service.
    /// </summary>
    [JsonPropertyName("termsOfServiceAgreed")]
    public bool TermsOfServiceAgreed { get; init; } = true;

    /// <summary>
    /// Optional contact URIs (typically <c>mailto:</c>). When populated,
    /// the server may forward expiry notices to these addresses.
    /// </summary>
    [JsonPropertyName("contact")]
    public IReadOnlyList<string> Contact { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Body for <c>POST /acme/new-order</c>: the set of identifiers the
/// new certificate is requested to cover.
/// </summary>
public sealed record AcmeOrderRequest
{
    /// <summary>
    /// Required, so object initializers must set it, and System.Text.Json rejects a payload lacking
    /// it.
    /// </summary>
    [JsonPropertyName("identifiers")]
    public required IReadOnlyList<AcmeIdentifier> Identifiers { get; init; }
}

/// <summary>
/// Body for <c>POST /finalize</c>. The CSR is the base64url-encoded
/// DER bytes of a PKCS#10 CertificationRequest.
/// </summary>
public sealed record AcmeFinalizeRequest
{
    [JsonPropertyName("csr")]
    public required string Csr { get; init; }
}

/// <summary>
/// Captures a non-success ACME response along with the parsed
/// <see cref="AcmeProblem"/>, when one was available.
/// </summary>
public sealed class AcmeException : Exception
{
    /// <summary>
    /// Problem stays null when no problem document was parsed.
    /// </summary>
    public AcmeException(string message, AcmeProblem? problem = null)
        : base(message)
    {
        Problem = problem;
    }

    public AcmeProblem? Problem { get; }
}
