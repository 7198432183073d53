using System;
using System.Linq;
using System.Net;

namespace Elvitia.Srv.Sdk;

/// <summary>A non-success response from the Surrogate API, carrying its error code.</summary>
public sealed class SrvApiException : Exception
{
    /// <summary>Creates an exception for a non-success response.</summary>
    /// <param name="status">The HTTP status code of the response.</param>
    /// <param name="code">The stable error code from the response's problem body.</param>
    /// <param name="message">The human-readable error message.</param>
    public SrvApiException(HttpStatusCode status, string code, string message)
        : base(message)
    {
        // Only 401 and 403 have helper flags; any other status, such as 404 or 409, leaves both
        // false, so callers check Status or Code.
        Status = status;
        // Stored as given without a null check; the message goes to Exception.Message through the
        // base constructor.
        Code = code;
    }

    /// <summary>Gets the HTTP status code of the response.</summary>
    public HttpStatusCode Status { get; }

    /// <summary>Gets the stable error code from the response's problem body.</summary>
    public string Code { get; }

    /// <summary>Gets a value indicating whether the response was 401 Unauthorized (token missing or invalid).</summary>
    public bool IsUnauthenticated => Status == HttpStatusCode.Unauthorized;

    /// <summary>Gets a value indicating whether the response was 403 Forbidden (the caller lacks the required role).</summary>
    public bool IsForbidden => Status == HttpStatusCode.Forbidden;
}
