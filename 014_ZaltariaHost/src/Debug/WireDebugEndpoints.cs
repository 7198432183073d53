/*
 * Serves a JSON snapshot of the wire trace, filtered by query parameters, and a route that empties
 * the trace. MapWireDebug maps both on the main app. WireDebugListener also calls Get and Clear
 * directly, passing its own captured services instead of relying on parameter injection.
 */
using System.Text.Json;
using Zaltaria.Host.Orc;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;

namespace Zaltaria.Host.Debug;

/// <summary>
/// Proto debug endpoints on the loopback listen.
/// Also served standalone by <see cref="WireDebugListener"/> on <c>:17323</c> for tooling.
/// </summary>
public static class WireDebugEndpoints
{
    /// <summary>
    /// Writes camel-case, indented output for both responses; the case-insensitive setting only
    /// affects reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    public static IEndpointRouteBuilder MapWireDebug(this IEndpointRouteBuilder app)
    {
        app.MapGet("/debug/wire", Get).DisableAntiforgery();
        app.MapPost("/debug/wire/clear", Clear).DisableAntiforgery();
        return app;
    }

    internal static IResult Get(
        HttpRequest http,
        WireTrace trace,
        OrcMuxStatus mux,
        HostRuntimeState runtime,
        WireDebugListenState lan)
    {
        var dir = http.Query["dir"].ToString();
        var channel = http.Query["channel"].ToString();
        // A missing or unparsable after leaves the value at 0.
        long.TryParse(http.Query["after"], System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var after);
        // An unparsable or missing limit falls back to 1000, e.g. limit=abc gives 1000, while
        // limit=-5 is passed through unchanged.
        if (!int.TryParse(http.Query["limit"], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var limit))
        {
            limit = 1000;
        }

        // Blank dir and channel values are passed as null rather than as empty strings.
        var dump = trace.Snapshot(
            mux,
            runtime.ListenUrl,
            lan.Url,
            string.IsNullOrWhiteSpace(dir) ? null : dir,
            string.IsNullOrWhiteSpace(channel) ? null : channel,
            after,
            limit);

        return Results.Json(dump, Json);
    }

    internal static IResult Clear(WireTrace trace)
    {
        trace.Clear();
        return Results.Json(new { cleared = true }, Json);
    }
}
