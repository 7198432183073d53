namespace AlnoVio.Security;

/// <summary>What a caller means to do with an object.</summary>
public enum AccessIntent
{
    Read,
    Write,
}
