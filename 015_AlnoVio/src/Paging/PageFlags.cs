namespace AlnoVio.Paging;

/// <summary>Page header flags.</summary>
[Flags]
public enum PageFlags : ushort
{
    None = 0,
}
