/*
 * Middleware that wraps the rest of the pipeline and logs any exception escaping it with the
 * request path. It then rethrows the exception, so later error handling and the response are
 * unchanged.
 */
using Microsoft.AspNetCore.Http;

namespace Zaltaria.Host.Middleware;

/// <summary>
/// Logs unhandled/exception-path responses for easier debugging.
/// </summary>
public sealed class ExceptionLoggingMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<ExceptionLoggingMiddleware> _logger;

    public ExceptionLoggingMiddleware(RequestDelegate next, ILogger<ExceptionLoggingMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        try
        {
            await _next(context);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled exception processing {Path}", context.Request.Path);
            throw;
        }
    }
}
