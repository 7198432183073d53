namespace Brabevex.Engine.Substrate;

/// <summary>Windowed co-occurrence statistics over surface ids.</summary>
public interface IWindowedCooccurrence
{
    /// <summary>
    /// Check Has before asking for scores; ids with no statistics may score meaninglessly.
    /// </summary>
    bool Has(uint surfaceId);
    double Ppmi(uint a, uint b);
    double Similarity(uint a, uint b);
    double Inclusion(uint narrow, uint broad);
}
