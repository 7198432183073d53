namespace Zaltaria.Host.Api;

/// <summary>Error body of the admin API: <c>{"error":{"code":…,"message":…}}</c>.</summary>
public sealed record ErrorDto(string Code, string Message);
