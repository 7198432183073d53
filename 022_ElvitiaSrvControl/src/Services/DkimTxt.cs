namespace Elvitia.Srv.Control.Services;

/// <summary>DKIM TXT values: a DNS character-string holds at most 255 bytes, so a longer value is
/// written as several quoted strings that resolvers join back together.</summary>
public static class DkimTxt
{
    public const int MaxStringLength = 255;

    public static string Chunk(string value)
    {
        if (value.Length <= MaxStringLength) return value;
        var parts = new List<string>();
        for (var i = 0; i < value.Length; i += MaxStringLength)
            parts.Add("\"" + value.Substring(i, Math.Min(MaxStringLength, value.Length - i)) + "\"");
        return string.Join(' ', parts);
    }
}
