namespace AlnoVio.Buffers;

/// <summary>How a page is latched while fixed.</summary>
public enum PageLatchMode
{
    Read,
    Write,
}
